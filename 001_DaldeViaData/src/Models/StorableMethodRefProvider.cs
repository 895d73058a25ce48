/*
 * Describes a method or constructor call by its target type, name, parameter types and leading
 * bound arguments; the provider writes and reads that description, and Invoke resolves it by
 * reflection and calls it. The stream holds two UTF8 strings, two flag bytes, the type count, the
 * argument count, the type names, then each argument behind a byte-length prefix. Each argument is
 * encoded by the descriptor found for its parameter type at the same index, so ArgumentTypes[i]
 * must fit Arguments[i] in both directions.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

namespace DaldeVia.Data.Models
{
    public class StorableMethodRefProvider : DatabaseValueType<StorableMethodRef>
    {
        private const DataStringEncoding tx_encod = DataStringEncoding.UTF8;

        public override StorableMethodRef FromStream(IStreamObject Source)
        {
            StorableMethodRef meth = new StorableMethodRef();

            // Passing true makes an unresolvable assembly-qualified name throw here instead of
            // leaving a null type to fail later.
            meth.TargetClassType = Type.GetType(Source.DatabaseReadString(), true);
            meth.MethodName = Source.DatabaseReadString();
            meth.IsConstructor = Source.ReadByte() == 1;
            meth.CanAccessPrivateMethods = Source.ReadByte() == 1;

            // Both counts precede the type names, matching the write order in ToStream, and the
            // argument count may be smaller than the type count.
            int ArgTypesCount = Source.ReadInt32();
            int ArgsCount = Source.ReadInt32();
            for (int i = 0; i < ArgTypesCount; i++)
                meth.ArgumentTypes.Add(Type.GetType(Source.DatabaseReadString(), true));

            for (int i = 0; i < ArgsCount; i++)
            {
                // After the prefix is read, Ps marks where the argument starts.
                long obj_len = Source.ReadInt32();
                long Ps;
                IDatabaseValueTypable tyd = DatabaseValueTypeManager.SystemManager.GetTypeDescriptionObject(meth.ArgumentTypes[i]);
                Ps = Source.Position;
                meth.Arguments.Add(tyd.FromStream_Obj(Source));
                // Seeking to the recorded end keeps the next argument aligned even if the
                // descriptor reads more or fewer bytes: a prefix of 12 read at position 100 gives
                // Ps 104, and the next argument starts at 116.
                Source.Position = Ps + obj_len;
            }

            return meth;
        }

        public override void ToStream(IStreamObject Target, StorableMethodRef value)
        {
            if (value == null) throw new ArgumentNullException("value");
            // Arguments are encoded with ArgumentTypes[i], so there can be no argument without a
            // type; types beyond the last argument are left for Invoke's extra arguments.
            if (value.ArgumentTypes.Count < value.Arguments.Count) throw new ArgumentException("value.ArgumentTypes.Count < value.Arguments.Count");

            Target.DatabaseWriteString(tx_encod, value.TargetClassType.AssemblyQualifiedName);
            Target.DatabaseWriteString(tx_encod, value.MethodName);
            Target.WriteByte((byte)(value.IsConstructor ? 1 : 0));
            Target.WriteByte((byte)(value.CanAccessPrivateMethods ? 1 : 0));
            Target.WriteInt32(value.ArgumentTypes.Count);
            Target.WriteInt32(value.Arguments.Count);
            for (int i = 0; i < value.ArgumentTypes.Count; i++)
            {
                Target.DatabaseWriteString(tx_encod, value.ArgumentTypes[i].AssemblyQualifiedName);
            }
            for (int i = 0; i < value.Arguments.Count; i++)
            {
                long obj_len_off, obj_end_off;
                IDatabaseValueTypable tyd = DatabaseValueTypeManager.SystemManager.GetTypeDescriptionObject(value.ArgumentTypes[i]);
                // A zero placeholder is written and patched once the encoded size is known: a
                // placeholder at 50 with the object ending at 70 gets 70 - 50 - 4 = 16, and the
                // cursor returns to 70.
                obj_len_off = Target.Position;
                Target.WriteInt32(0);
                tyd.ToStream_Obj(Target, value.Arguments[i]);
                obj_end_off = Target.Position;
                Target.Position = obj_len_off;
                Target.WriteInt32((int)(obj_end_off - obj_len_off - 4));
                Target.Position = obj_end_off;
            }
        }
    }

    /// <summary>
    /// The attribute ties this class to StorableMethodRefProvider; the properties are plain
    /// read-write wrappers that start empty or false.
    /// </summary>
    [DSAutoDataLayoutType(typeof(StorableMethodRefProvider))]
    public class StorableMethodRef : MarshalByRefObject
    {

        private Type targetClassType = null;
        private List<object> arguments = new List<object>();
        private List<Type> argumentTypes = new List<Type>();
        private bool canAccessPrivateMethods = false;
        private string methodName = null;
        private bool isConstructor = false;
               
        public Type TargetClassType
        {
            get { return targetClassType; }
            set { targetClassType = value; }
        }

        public List<object> Arguments
        {
            get { return arguments; }
            set { arguments = value; }
        }

        public List<Type> ArgumentTypes
        {
            get { return argumentTypes; }
            set { argumentTypes = value; }
        }

        public bool CanAccessPrivateMethods
        {
            get { return canAccessPrivateMethods; }
            set { canAccessPrivateMethods = value; }
        }

        public string MethodName
        {
            get { return methodName; }
            set { methodName = value; }
        }

        public bool IsConstructor
        {
            get { return isConstructor; }
            set { isConstructor = value; }
        }

        /// <summary>
        /// Instance and static public members are always searched, and non-public ones only when
        /// CanAccessPrivateMethods is set.
        /// </summary>
        private BindingFlags GetBindingFlags()
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public;

            if (CanAccessPrivateMethods)
            {
                flags |= BindingFlags.NonPublic;
            }

            return flags;
        }

        /// <summary>
        /// Returns true only when the counts match and each given type can be assigned to the
        /// declared parameter type at the same position.
        /// </summary>
        public bool CheckSign(Type[] types)
        {
            if (types.Length != ArgumentTypes.Count) return false;
            else
            {
                int i = 0;
                foreach (Type tz in types)
                {
                    if (!ArgumentTypes[i].IsAssignableFrom(tz)) return false;
                    i++;
                }
                return true;
            }
        }

        /// <summary>
        /// The bound Arguments come first and the extra arguments follow, and together they must
        /// fill ArgumentTypes exactly: with 3 types and 1 bound argument, 2 extra are needed. The
        /// method or constructor is looked up by these exact parameter types.
        /// </summary>
        public object Invoke(params object[] additionnal_args)
        {

            if (!isConstructor && (methodName == null || methodName == "")) throw new ArgumentException("Invalid Combinaison : isConstructor == false && methodName == null");

            if (Arguments.Count > ArgumentTypes.Count) throw new ArgumentException("Invalid Combinaison : Arguments.Count > ArgumentTypes.Count");

            if (additionnal_args.Length + Arguments.Count != ArgumentTypes.Count) throw new ArgumentException("Invalid Combinaison : additionnal_args.Length + Arguments.Count != ArgumentTypes.Count");

            if (targetClassType == null) throw new ArgumentNullException("TargetClassType");

            MethodBase mi = null;
            if (isConstructor)
            {
                mi = targetClassType.GetConstructor(GetBindingFlags(), null, ArgumentTypes.ToArray(), new ParameterModifier[] { });
            }
            else
            {
                mi = targetClassType.GetMethod(MethodName, GetBindingFlags(), null, ArgumentTypes.ToArray(), new ParameterModifier[] { });
            }

            if (mi == null) throw new MissingMethodException(TargetClassType.ToString(), MethodName);

            List<object> args = new List<object>();
            args.AddRange(Arguments.ToArray());
            args.AddRange(additionnal_args);
            // An instance constructor is called through ConstructorInfo.Invoke, so the result is a
            // new object of the target type.
            if (mi.IsConstructor && !mi.IsStatic) return ((ConstructorInfo)mi).Invoke(args.ToArray());
            if (mi.IsStatic || mi.IsConstructor) return mi.Invoke(null, args.ToArray());
            else
            {
                // Instance methods run on a new object built by the parameterless constructor, so
                // no state carries over from one call to the next.
                ConstructorInfo instanceConstructor = targetClassType.GetConstructor(GetBindingFlags(), null, new Type[] { }, new ParameterModifier[] { });
                if (instanceConstructor == null) throw new MissingMethodException(TargetClassType.ToString(), "parameterless constructor");
                object instance = instanceConstructor.Invoke(new object[] { });
                return mi.Invoke(instance, args.ToArray());
            }
        }
       
    }
}
