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
        OpenReadWrite,
        /// <summary>
        /// Noms de la génération Sequencer/Bootstrapper : lecture d'un fichier existant (comme Read),
        /// lecture d'un fichier créé s'il manque (comme OpenOrCreate).
        /// </summary>
        Read_Normal = Read, Read_Advanced = OpenOrCreate
    }
}
