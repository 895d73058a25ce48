using System;
using DaldeVia.Data.Implementations.Luna.Streams;

namespace DaldeVia.Data
{
    /// <summary>
    /// Interfacefor DataFields. DataFields contains values readable by DataEntries. This interface provide functions to read and write string, Int32, Double etc in fields.    
    /// </summary>
    public interface IDataField : INamableObject, IParentComitable, IDatabaseDeletable, IDatabaseElement, ILockable
    {
        /// <summary>
        /// If the fields is read only, you need to lock it with the correct lock object. Else, it will throw an exception
        /// If the field is a non existent field with readonly mode, it will not create the missing field.
        /// </summary>
        bool ReadOnly { get; }

        /// <summary>
        /// Get the parent DataEntry of this field
        /// </summary>
        IDataEntry Parent { get; }

        /// <summary>
        /// Textual value of the field; the typed setters turn values into this serializable form.
        /// </summary>
        string Value { get; set; }

        /// <summary>
        /// Key overload of the Value setter, for use when the field is locked.
        /// </summary>
        void setValueKeyObject(object key, string newValue);

        /// <summary>
        /// Non-generic counterparts of setValue and getValue, for when the type is only known at
        /// runtime.
        /// </summary>
        void setValueObject(object value, Type value_type);

        object getValueObject(Type value_type);

        /// <summary>
        /// Set a value in the current field. This method will use the default parsing method to transform the given value into a serializable string. 
        /// Can be String, Double, Int32, Enums, StringStream, etc, etc. Please beware that StringStream will be saved with UTF-8 encoding. 
        /// If you need to store a large binary blob, please use the ValueStream with IStreamObject
        /// </summary>
        void setValue<T>(T value);

        /// <summary>
        /// Key overload of setValue for locked fields.
        /// </summary>
        void setValueKey<T>(object key, T value);

        /// <summary>
        /// Uses the given DatabaseValueType to serialize instead of the default parsing.
        /// </summary>
        void setValue<T>(DatabaseValueType<T> TypeWriter, T value);

        void setValueKey<T>(object key, DatabaseValueType<T> TypeWriter, T value);

        /// <summary>
        /// Reader function that will throw an exception if the given type is not parsable. This method will throw an exception if the field doesn't exists.
        /// </summary>
        T getValue<T>();

        /// <summary>
        /// Reader function that will not throw an exception if the given type is not parsable. This method will not throw an exception if the field doesn't exists but will return
        /// the given defaultValue.
        /// </summary>
        T getValueDefault<T>(T defaultValue);

        /// <summary>
        /// Reader function that will throw an exception if the given type is not parsable. This method will throw an exception if the field doesn't exists.
        /// </summary>
        T getValue<T>(DatabaseValueType<T> TypeReader);

        /// <summary>
        /// Reader function that will not throw an exception if the given type is not parsable. This method will not throw an exception if the field doesn't exists but will return
        /// the given defaultValue.
        /// </summary>
        T getValue<T>(DatabaseValueType<T> TypeReader, T defaultValue);

        /// <summary>
        /// Stream access for large binary values; the key-free getter serves unlocked fields.
        /// </summary>
        IStreamObject ValueStream { get; }

        /// <summary>
        /// Get a ValueStream with a valid key (the key can't be null)
        /// </summary>
        IStreamObject getValueStream(Object key);

        /// <summary>
        /// The compression method for the ValueStream (Valid only is the stream support Layer function that Luna streams does (including extended stream)
        /// </summary>
        CompressionMethod ValueStreamCompressionMethod { get; set; }

        /// <summary>
        /// Provide the length of data without bringing data into memory
        /// </summary>
        long ValueStreamLength { get; }

        /// <summary>
        /// True when the field holds no value.
        /// </summary>
        bool IsNullValue { get; }

        /// <summary>
        /// Get or Set the reserved field value
        /// </summary>
        String Reserved { get; set; }

        /// <summary>
        /// Sets the reserved value using a key object
        /// </summary>
        void setReservedKeyObject(object key, string newReserved);

        /// <summary>
        /// Typed writer for the reserved value, following the same rules as setValue.
        /// </summary>
        void setReserved<T>(T value);

        /// <summary>
        /// Key overload of setReserved for locked fields.
        /// </summary>
        void setReservedKey<T>(object key, T value);

        void setReserved<T>(DatabaseValueType<T> TypeWriter, T value);

        void setReservedKey<T>(object key, DatabaseValueType<T> TypeWriter, T value);

        /// <summary>
        /// Reader function that will throw an exception if the given type is not parsable. This method will throw an exception if the field doesn't exists.
        /// </summary>
        T getReserved<T>();

        /// <summary>
        /// Reader function that will not throw an exception if the given type is not parsable. This method will not throw an exception if the field doesn't exists but will return
        /// the given defaultValue.
        /// </summary>
        T getReservedDefault<T>(T defaultValue);

        /// <summary>
        /// Reader function that will throw an exception if the given type is not parsable. This method will throw an exception if the field doesn't exists.
        /// </summary>
        T getReserved<T>(DatabaseValueType<T> TypeReader);

        /// <summary>
        /// Reader function that will not throw an exception if the given type is not parsable. This method will not throw an exception if the field doesn't exists but will return
        /// the given defaultValue.
        /// </summary>
        T getReserved<T>(DatabaseValueType<T> TypeReader, T defaultValue);

        /// <summary>
        /// Stream form of the reserved value, alongside ReservedStreamLength and the compression
        /// setting.
        /// </summary>
        IStreamObject ReservedStream { get; }

        /// <summary>
        /// Gets the reserved stream (with calid key otherwise it will trow an exception)
        /// </summary>
        IStreamObject getReservedStream(Object key);

        /// <summary>
        /// Compression used for the reserved stream, in the same way as
        /// ValueStreamCompressionMethod.
        /// </summary>
        CompressionMethod ReservedStreamCompressionMethod { get; set; }

        long ReservedStreamLength { get; }

        bool IsNullReserved { get; }

        /// <summary>
        /// Third stream slot of a field, apart from the value and reserved streams.
        /// </summary>
        IStreamObject BlobStream { get; }

        /// <summary>
        /// Key overload of BlobStream for locked fields.
        /// </summary>
        IStreamObject getBlobStream(Object key);


        CompressionMethod BlobStreamCompressionMethod { get; set; }

        long BlobStreamLength { get; }

        bool IsNullBlob { get; }

        /// <summary>
        /// Raised when the value changes; OnReservedChanged covers the reserved value on its own.
        /// </summary>
        event EventHandler OnValueChanged;
        event EventHandler OnReservedChanged;
    }
}
