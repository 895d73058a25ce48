/*
 * Two serializable exceptions for the backup manager. BackupAlreadyUsedException is thrown when
 * opening a backup's database fails with an IOException. BackupEntryNotFoundException is thrown
 * when an entry is requested without permission to create it and its file is missing. Both carry
 * the backup guid as their message.
 */
using System;
using System.Runtime.Serialization;

namespace DaldeVia.IO.Utils.BackupStorage
{
    [Serializable]
    public class BackupAlreadyUsedException : Exception
    {
        public BackupAlreadyUsedException()
        {
        }

        public BackupAlreadyUsedException(string message)
            : base(message)
        {
        }

        public BackupAlreadyUsedException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// The protected constructor lets the exception be rebuilt when it is deserialized.
        /// </summary>
        protected BackupAlreadyUsedException(
          SerializationInfo info,
          StreamingContext context)
            : base(info, context)
        {
        }
    }
    [Serializable]
    public class BackupEntryNotFoundException : Exception
    {
        public BackupEntryNotFoundException()
        {
        }

        public BackupEntryNotFoundException(string message)
            : base(message)
        {
        }

        public BackupEntryNotFoundException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected BackupEntryNotFoundException(
          SerializationInfo info,
          StreamingContext context)
            : base(info, context)
        {
        }
    }
}
