/*
 * Describes the storage behind a database: a formatter that reads and stores the stream tree, its
 * string encoding, size and dates, the root tree node, and the closing and commit operations.
 */
using System;
using System.Windows.Forms;
using DaldeVia.Data.Segments;

namespace DaldeVia.Data
{
    public interface IDataSource : IComitable
    {
        IStreamTreeFormatter Formatter { get; set; }
        bool SupportFormatterOverride { get; }

        DataStringEncoding StringEncoding { get; set; }

        long Actual_source_size { get; }
        IStreamTree RootKey { get; }

        DateTime CreationDate { get; set; }
        DateTime LastWriteDate { get; set; }

        bool Closed { get; }

        void ReadSourceComplete();
        void CloseExternalSource();
        void Close();

        void Commit(IStreamObject target);
        void Commit(String FileName, bool canReplace);
        void SetCommitFileTarget(String FileName);
    }
}
