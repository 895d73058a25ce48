/*
 * Reference-counted, committable stream whose data is loaded and committed separately and can be
 * compressed, password protected and deleted, with finalization flags and a before-close event.
 */
using System;

namespace DaldeVia.Data.Implementations.Luna.Streams
{
    public interface ILunaExtendedStream : IStreamObject, ILunaRefCountedStream, DaldeVia.Luna.Interfaces.DbObjects.IDSCommitableObject
    {
        bool DisableDirectClose { get; set; }

        CompressionMethod DataCompressionMethod { get; set; }

        string Password { get; set; }

        bool HavePassword { get; }

        void LoadData();
        void CommitData();
        bool Loaded { get; }

        bool Deleted { get; }

        event EventHandler OnBeforeFinalizeOrClose;

        bool FinalizerCalled { get; }

        bool FinalizationEnded { get; }
    }
}
