using System;
using System.IO;
using DaldeVia.Data.Segments;

namespace DaldeVia.Data
{
    /// <summary>
    /// Database Interface
    /// </summary>
    public interface IDatabase : IComitable, IDisposable
    {
        /// <summary>
        /// When loading the DB, this will disable HardLink to entries from external segments.
        /// </summary>
        bool DisableExternalHardLinks { get; set; }

        /// <summary>
        /// When loading the DB, this will disable HardLink to entries from attachments.
        /// </summary>
        bool DisableAssemblyHardLinks { get; set; }

        /// <summary>
        /// DataSource provider 
        /// </summary>
        IDataSource DataSource { get; }

        /// <summary>
        /// Creation date of the database
        /// </summary>
        DateTime CreationDate { get; }

        /// <summary>
        /// Save date of the database
        /// </summary>
        DateTime LastSavedDate { get; }

        /// <summary>
        /// Size of the Actual data source
        /// If the DB is not commited, this is informational
        /// </summary>
        long Actual_Source_Size { get; }

        /// <summary>
        /// Stream encoding of the source stream string values. DataSource actualy support only UTF-8 and Unicode
        /// </summary>
        DataStringEncoding DataSource_StringEncoding { get; set; }

        /// <summary>
        /// Tells whether ReadSourceComplete can be called on this database.
        /// </summary>
        bool SupportReadSourceComplete { get; }

        /// <summary>
        /// Reads the whole source at once.
        /// </summary>
        void ReadSourceComplete();
        /// <summary>
        /// DataBase value type manager
        /// </summary>
        DaldeVia.Data.DatabaseValueTypeManager ValueTypesManager { get; }

        /// <summary>
        /// Leave this untouched since DaldeVia.Data provide now a powerfull penetration algo that ensure
        /// HardLink consistency can be done by end user. In other word, only touch RootKey and ignore InternalRootKey
        /// </summary>
        IDataEntry InternalRootKey { get; }

        /// <summary>
        /// Data Root key
        /// </summary>
        IDataEntry RootKey { get; }

        /// <summary>
        /// Data of the database if commited
        /// </summary>
        IStreamObject DatabaseBlob { get; }

        /// <summary>
        /// Raised around each Commit, before and after the data is written.
        /// </summary>
        event EventHandler OnBeforeCommit;
        event EventHandler OnAfterCommit;

        /// <summary>
        /// Commit the database to the given IStreamObject
        /// </summary>
        /// <param name="Output">Target for commiting</param>
        void Commit(IStreamObject Output);

        /// <summary>
        /// Commit the database to the given file
        /// </summary>
        /// <param name="FileName">Target file of the commit</param>
        /// <param name="canOverwrite">Set to true if the target file exists and you want to overwrite.</param>
        void Commit(string FileName, bool canOverwrite);
        
        /// <summary>
        /// Call this to set the database to read only mode
        /// </summary>
        void SetReadOnly();
        /// <summary>
        /// Call this to close the database. This will close the data source.
        /// </summary>
        void Close();

        /// <summary>
        /// If this flag is set, the DB is closed.
        /// </summary>
        bool Closed { get; }

        /// <summary>
        /// Set by the constructor method, this function is used to create segment.
        /// </summary>
        IDatabaseFactory DefaultSegmentFactory { get; set; }

        /// <summary>
        /// Class system adapting DLL Version. This return a list of registered segments guid
        /// </summary>
        Guid[] RegisteredSegments { get; }

        /// <summary>
        /// Tells whether the guid is among RegisteredSegments.
        /// </summary>
        bool IsRegisteredSegment(Guid guid);

        /// <summary>
        /// Class system adapting DLL Version. This will provide a segment description. You need to 
        /// create the segment set the set the description at the creation
        /// </summary>
        string GetRegisteredDescription(Guid guid);

        /// <summary>
        /// Class system adapting DLL Version. This will provide the original path of a segment
        /// This method return an empty string if the segment is not loaded.
        /// </summary>
        string GetRegisteredOriginalPath(Guid guid);
        
        /// <summary>
        /// Class system adapting DLL Version. This function will add a external segment 
        /// </summary>
        void AddSegment(IDatabaseSegment segment);

        /// <summary>
        /// Class system adapting DLL Version. This function will get a db segment. It will throw an exception if the 
        /// segment is not found or can't be loaded.
        /// To simply ask if the segment exists you can do: if(DataBase.GetSegment(<segmentGuid>, false, true)==null) {instruction on non existent segment}
        /// </summary>
        IDatabaseSegment GetSegment(Guid guid, bool canLoad);

        /// <summary>
        /// Class system adapting DLL Version. This function will get a db segment. If it doesn't exists it will return a null value if allowFail == true else
        /// it will throw an exception
        /// To simply ask if the segment exists you can do: if(DataBase.GetSegment(<segmentGuid>, false, true)==null) {instruction on non existent segment}
        /// </summary>
        IDatabaseSegment GetSegment(Guid guid, bool canLoad, bool allowFail);

        /// <summary>
        /// Class system adapting DLL Version. Try to remove the segment from the database. If the segment is still loaded it will throw an exception and will only
        /// remove the DLL's track of the segment.
        /// </summary>
        void DeleteSegment(Guid guid);

        /// <summary>
        /// Class system adapting DLL Version. Called when an external segment can't be resolved during its load
        /// </summary>
        event UnresolvedExternalSegmentLoad OnUnresolvedExternalSegmentLoad;

        /// <summary>
        /// Called before trying to resolve an external segment using OnUnresolvedExternalSegmentLoad
        /// </summary>
        event UnresolvedExternalSegmentLoad OnPreUnresolvedExternalSegmentLoad;

        /// <summary>
        /// Called after the DB is closed
        /// </summary>
        event EventHandler OnClosed;

        /// <summary>
        /// Provide a simple method way load a Ex51pt External segment directly adding it to the DB
        /// </summary>
        IDatabaseSegment LoadSegment(String path, Guid guid);

        /// <summary>
        /// Provide a simple method way load a Ex51pt External segment directly adding it to the DB
        /// </summary>
        IDatabaseSegment LoadSegment(String path, Guid guid, string description);

        /// <summary>
        /// Provide a simple method way load a Ex51pt External segment directly adding it to the DB
        /// </summary>
        IDatabaseSegment LoadSegment(String path, Guid guid, string description, bool allowFail);

        /// <summary>
        /// Provide a simple method way unloading a Ex51pt External segment from the DB fully removing it.
        /// </summary>
        void UnloadSegment(IDatabaseSegment segment);

        /// <summary>
        /// Provide a simple method way unloading a Ex51pt External segment from the DB fully removing it. The commit paramter
        /// indicate if you require that the segment is commited to target only is changed
        /// </summary>
        void UnloadSegment(IDatabaseSegment segment, bool commit);
    }
}
