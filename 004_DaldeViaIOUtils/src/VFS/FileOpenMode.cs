namespace DaldeVia.IO.Utils.VFS
{
    public enum FileOpenMode
    {
        /// <summary>
        /// Names match System.IO.FileMode's opening choices.
        /// </summary>
        Open,   OpenOrCreate, Create,  CreateNew,
        /// <summary>
        /// Opens an existing file for reading (like Open).
        /// </summary>
        OpenRead, Read, ReadOnly,
        /// <summary>
        /// Opens the file for reading and writing, creating it when missing (like OpenOrCreate).
        /// </summary>
        OpenReadWrite
    }
}
