using System;

namespace DaldeVia.Luna.Commons
{
    /// <summary>
    /// Version de format non supportée
    /// </summary>
    [Serializable]
    public class NotSupportedVersionException : Exception
    {
        public NotSupportedVersionException() { }

        public NotSupportedVersionException(string message)
            : base(message)
        { }
    }
}
