namespace DaldeVia.IO.Utils.VFS
{
    public enum FileOpenMode
    {
        /// <summary>
        /// Names match System.IO.FileMode's opening choices.
        /// </summary>
        Open,   OpenOrCreate, Create,  CreateNew
    }
}
