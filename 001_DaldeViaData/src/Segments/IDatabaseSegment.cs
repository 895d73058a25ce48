/*
 * Guid-identified database part with its own root entry, description and original path; it adds
 * reference counting and delayed loading, commits to its path, a file or a stream, and offers
 * embed, export, copy and clear.
 */
using System;

namespace DaldeVia.Data.Segments
{
    public interface IDatabaseSegment : IExternalDeleyable, IRefCountedSegment
    {
        Guid PartGuid { get; }

        bool ReadOnly { get; }

        bool Loaded { get; }

        void Commit();

        void Commit(String FileName, bool Overwrite);

        void Commit(String FileName, bool Overwrite, bool SetOriginalPath);

        void Commit(IStreamObject Output);

        void Embed(String KeyName, IDataEntry Key, bool Overwrite);
        void Export(String KeyName, IDataEntry TargetKey, bool Move);
        void Copy(String KeyName, IDataEntry TargetKey, bool Move);
        void Clear();

        string Description { get; set; }
        string OriginalPath { get; }

        IDataEntry RootKey { get; }      
    }
}
