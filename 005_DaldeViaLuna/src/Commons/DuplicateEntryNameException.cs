using System;

namespace DaldeVia.Luna.Commons
{
    /// <summary>
    /// Une entrée portant ce nom existe déjà
    /// </summary>
    [Serializable]
    public class DuplicateEntryNameException : Exception
    {
        public DuplicateEntryNameException() { }

        public DuplicateEntryNameException(string message)
            : base(message)
        { }
    }
}
