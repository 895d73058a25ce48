using System.Security.Cryptography.X509Certificates;

namespace DaldeVia.Data
{
    /// <summary>
    /// Builds databases: new empty ones, ones loaded from a stream, file or data source, or copies
    /// of another database.
    /// </summary>
    public interface IDatabaseFactory
    {
        /// <summary>
        /// Creates a new virgin database that is not read-only
        /// </summary>
        IDatabase Create();

        /// <summary>
        /// Creates a new virgin database readonly or not depending on the argument
        /// </summary>
        IDatabase Create(bool DBReadOnly);

        /// <summary>
        /// Creates a new virgin database on the given file that is not read-only. Can allow commit due to the known input/output file name
        /// </summary>
        IDatabase Create(string FileName);

        /// <summary>
        /// Creates a new virgin database on the given file that is not read-only. Can allow commit due to the known input/output file name. If the file exists, it will overwrite if canOverwrite is set to true
        /// </summary>
        IDatabase Create(string FileName, bool ForceCreateNew);

        /// <summary>
        /// Create a new virgin database with the given IStreamObject as target file. You need to commit the database to actualy write somethinf on the targeted IStreamObject. You can also provide 
        /// the source file to provide the ability to commit on the original source.
        /// </summary>
        /// <param name="Target"></param>
        IDatabase Create(IStreamObject Target);

        /// <summary>
        /// Create a new virgin database with the given IStreamObject as target file. You need to commit the database to actualy write somethinf on the targeted IStreamObject. You can also provide 
        /// the source file to provide the ability to commit on the original source.
        /// </summary>
        /// <param name="Target"></param>
        IDatabase Create(IStreamObject Target, bool CloseOnFinish);

        /// <summary>
        /// Create a DB using the given database as source
        /// </summary>
        IDatabase CreateFrom(IDatabase source, bool DBReadOnly);

        /// <summary>
        /// Creates a database using the IStreamObject given as input stream in the given open mode and readonly state. The DB cant be commited to if neither the OpenFileMode nor the ReadOnly arguments
        /// support Write entry or Commit method are called
        /// </summary>
        IDatabase LoadStream(IStreamObject Source, DatabaseOpenFileMode openMode, bool closeSourceOnFinish, bool DBReadOnly);

        /// <summary>
        /// Creates a database using the IStreamObject given as input stream in the given open mode in read only mode. This force a read only state. If you want to change this use  IDatabase LoadStream(IStreamObject Source, DatabaseOpenFileMode openMode, bool closeSourceOnFinish, bool DBReadOnly);
        /// </summary>
        IDatabase LoadStream(IStreamObject Source, DatabaseOpenFileMode openMode, bool closeSourceOnFinish);

        /// <summary>
        /// Creates a database using the given file name with the given open mode.
        /// </summary>
        IDatabase LoadFile(string FileName, DatabaseOpenFileMode openMode);

        /// <summary>
        /// Create a database using the given file name with the given open mode and provide a way to select the readonly/readwrite state of the database. 
        /// </summary>
        IDatabase LoadFile(string FileName, DatabaseOpenFileMode openMode, bool DBReadOnly);

        /// <summary>
        /// Create a database using the given datasource directly including its ready only state
        /// </summary>
        IDatabase Load(IDataSource Source);

        /// <summary>
        /// Create a database using the given datasource directly and redirect it to the specified read only/readwrite state
        /// </summary>
        IDatabase Load(IDataSource Source, bool DBReadOnly);
    }
}
