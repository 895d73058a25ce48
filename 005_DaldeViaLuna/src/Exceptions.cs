using System;
using System.Runtime.Serialization;

namespace DaldeVia.Luna
{
    /// <summary>
    ///     在CommonFileSystem访问不受支持的FactoryGUID时抛出异常。
    /// </summary>
    [Serializable]
    public class NotSupportedFactoryGuidException : Exception
    {
        /// <summary>
        /// No constructor sets this field, so it keeps its default value until FactoryGuid is
        /// assigned after construction.
        /// </summary>
        private Guid cp;

        /// <summary>
        ///     获取或设置出错的GUID。
        /// </summary>
        public virtual Guid FactoryGuid { get => cp; set => cp = value; }
        #region 构造器
        /// <summary>
        /// Initializes a new instance of the <see cref="NotSupportedFactoryGuidException"/> class.
        /// </summary>
        public NotSupportedFactoryGuidException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="NotSupportedFactoryGuidException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public NotSupportedFactoryGuidException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="NotSupportedFactoryGuidException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or a null reference if no inner exception is specified.</param>
        public NotSupportedFactoryGuidException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Called by the runtime when deserializing. It restores only the state that Exception
        /// itself stored; FactoryGuid is not read from info, so it keeps its default value after a
        /// round trip.
        /// </summary>
        protected NotSupportedFactoryGuidException(SerializationInfo info, StreamingContext context) : base(info, context) { } 
        #endregion
    }
    /// <summary>
    ///     希望获取一个数据基本容器类(DataContainer.NET抽象)时抛出异常。
    /// </summary>
    [Serializable]
    public class DataIsNotCommonFSException:Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataIsNotCommonFSException"/> class.
        /// </summary>
        public DataIsNotCommonFSException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataIsNotCommonFSException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public DataIsNotCommonFSException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataIsNotCommonFSException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or a null reference if no inner exception is specified.</param>
        public DataIsNotCommonFSException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Called by the runtime when deserializing. It is protected so derived exception types can
        /// chain to it from their own serialization constructors.
        /// </summary>
        protected DataIsNotCommonFSException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

}
