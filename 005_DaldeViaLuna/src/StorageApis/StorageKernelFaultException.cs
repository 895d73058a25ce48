/*
 * Defines the kernel-level faults with the usual constructor set, including the serialization
 * constructor. The chain manager throws StorageKernelFaultException for a zero block count in
 * Chain_Trim, and for an exhausted source or a failed extension in LLT_Chain_Write.
 */
using System;

namespace DaldeVia.Luna.StorageApis
{
    [Serializable]
    public class StorageKernelFaultException : Exception
    {
        public StorageKernelFaultException() { }
        public StorageKernelFaultException(string message) : base(message) { }
        public StorageKernelFaultException(string message, Exception inner) : base(message, inner) { }
        protected StorageKernelFaultException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Derives directly from Exception rather than StorageKernelFaultException, so a catch of the
    /// latter does not catch it.
    /// </summary>
    [Serializable]
    public class StorageKernelReadOnlyFaultException : Exception
    {
        public StorageKernelReadOnlyFaultException() { }
        public StorageKernelReadOnlyFaultException(string message) : base(message) { }
        public StorageKernelReadOnlyFaultException(string message, Exception inner) : base(message, inner) { }
        protected StorageKernelReadOnlyFaultException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
