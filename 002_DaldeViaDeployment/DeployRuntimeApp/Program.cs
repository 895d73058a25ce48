using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace DaldeVia.Deployment.DeployRuntimeApp
{
    /// <summary>
    /// Launcher of an installed product: PackageInstallerProvider.CreateRuntimeLauncher copies this
    /// program into the products index folder and appends a block to it. The block holds, in order:
    /// an Int32 byte count and that many bytes of UTF-16 text, "&lt;store folder&gt;/DaldeVia.Deployment.dll??&lt;version&gt;";
    /// the default StorableMethodRef; an Int32 entry count, then per entry an Ansi key and a
    /// StorableMethodRef; last, the Int64 offset where the block starts.
    /// The launcher loads the runtime from the store and calls the default method with its own
    /// arguments, or, when its first argument names an entry (case ignored), that entry's method
    /// with the other arguments. No DaldeVia assembly is referenced, since none sits beside it.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// A StorableMethodRef as stored: type names, and each stored argument's bytes, which the
        /// runtime's own formats decode once it is loaded.
        /// </summary>
        class StoredMethod
        {
            public string TypeName;
            public string MethodName;
            public bool IsConstructor;
            public bool CanAccessPrivateMethods;
            public List<string> ArgumentTypes = new List<string>();
            public List<byte[]> Arguments = new List<byte[]>();
        }

        static string runtimeDirectory;

        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                string runtime;
                StoredMethod method;
                using (FileStream stream = new FileStream(Assembly.GetExecutingAssembly().Location, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    BinaryReader reader = new BinaryReader(stream);
                    stream.Position = stream.Length - 8;
                    stream.Position = reader.ReadInt64();
                    string[] parts = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32())).Split(new[] { "??" }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 2) throw new InvalidDataException("Bloc du lanceur invalide");
                    runtime = parts[0];

                    method = ReadMethod(reader);
                    int count = reader.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        string key = ReadString(reader);
                        StoredMethod entry = ReadMethod(reader);
                        if (args.Length > 0 && string.Equals(key, args[0], StringComparison.OrdinalIgnoreCase))
                        {
                            method = entry;
                            string[] rest = new string[args.Length - 1];
                            Array.Copy(args, 1, rest, 0, rest.Length);
                            args = rest;
                            break;
                        }
                    }
                }

                // The runtime's references are in its store folder, not beside the launcher.
                runtimeDirectory = Path.GetDirectoryName(runtime);
                AppDomain.CurrentDomain.AssemblyResolve += ResolveFromRuntime;
                Assembly.LoadFrom(runtime);

                object result = Invoke(method, args);
                return result is bool && !(bool)result ? 1 : 0;
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine(ex.InnerException);
                return 2;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return 2;
            }
        }

        static Assembly ResolveFromRuntime(object sender, ResolveEventArgs e)
        {
            string name = new AssemblyName(e.Name).Name;
            foreach (string extension in new[] { ".dll", ".exe" })
            {
                string file = Path.Combine(runtimeDirectory, name + extension);
                if (File.Exists(file))
                    return Assembly.LoadFrom(file);
            }
            return null;
        }

        /// <summary>
        /// Reads what StorableMethodRefProvider.ToStream writes: type and method names, the
        /// constructor and private access bytes, the Int32 counts of argument types and of stored
        /// arguments, the type names, then each argument as an Int32 byte count and its bytes.
        /// </summary>
        static StoredMethod ReadMethod(BinaryReader reader)
        {
            StoredMethod method = new StoredMethod();
            method.TypeName = ReadString(reader);
            method.MethodName = ReadString(reader);
            method.IsConstructor = reader.ReadByte() == 1;
            method.CanAccessPrivateMethods = reader.ReadByte() == 1;
            int typesCount = reader.ReadInt32();
            int argumentsCount = reader.ReadInt32();
            for (int i = 0; i < typesCount; i++)
                method.ArgumentTypes.Add(ReadString(reader));
            for (int i = 0; i < argumentsCount; i++)
                method.Arguments.Add(reader.ReadBytes(reader.ReadInt32()));
            return method;
        }

        /// <summary>
        /// Reads what StringIO_IStreamObject.DatabaseWriteString writes: a DataStringEncoding byte,
        /// the byte count as an Int16, or 32767 then an Int32, then the bytes.
        /// </summary>
        static string ReadString(BinaryReader reader)
        {
            Encoding encoding;
            switch (reader.ReadByte())
            {
                case 0: encoding = Encoding.UTF32; break;
                case 1: encoding = Encoding.BigEndianUnicode; break;
                case 2: encoding = Encoding.Unicode; break;
                case 3: encoding = Encoding.UTF8; break;
                case 4: encoding = Encoding.UTF7; break;
                case 5: encoding = Encoding.ASCII; break;
                case 6: encoding = Encoding.Default; break;
                default: throw new InvalidDataException("Encodage de chaîne inconnu");
            }
            int length = reader.ReadInt16();
            if (length == 32767)
                length = reader.ReadInt32();
            return encoding.GetString(reader.ReadBytes(length));
        }

        /// <summary>
        /// Does what StorableMethodRef.Invoke does, the launcher's arguments filling the parameters
        /// after the stored ones: as one string[] when one such parameter is left, else one by one.
        /// </summary>
        static object Invoke(StoredMethod method, string[] args)
        {
            Type target = Type.GetType(method.TypeName, true);
            Type[] types = new Type[method.ArgumentTypes.Count];
            for (int i = 0; i < types.Length; i++)
                types[i] = Type.GetType(method.ArgumentTypes[i], true);

            BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public;
            if (method.CanAccessPrivateMethods)
                flags |= BindingFlags.NonPublic;
            MethodBase member = method.IsConstructor
                ? target.GetConstructor(flags, null, types, null)
                : target.GetMethod(method.MethodName, flags, null, types, null);
            if (member == null)
                throw new MissingMethodException(target.FullName, method.MethodName);

            List<object> values = new List<object>();
            for (int i = 0; i < method.Arguments.Count; i++)
                values.Add(ReadValue(types[i], method.Arguments[i]));
            if (types.Length - values.Count == 1 && types[types.Length - 1] == typeof(string[]))
                values.Add(args);
            else
                values.AddRange(args);

            if (method.IsConstructor)
                return ((ConstructorInfo)member).Invoke(values.ToArray());
            object instance = null;
            if (!member.IsStatic)
            {
                ConstructorInfo constructor = target.GetConstructor(flags, null, Type.EmptyTypes, null);
                if (constructor == null)
                    throw new MissingMethodException(target.FullName, "parameterless constructor");
                instance = constructor.Invoke(null);
            }
            return member.Invoke(instance, values.ToArray());
        }

        /// <summary>
        /// Decodes a stored argument with the format the runtime's DaldeVia.Data wrote it with:
        /// DatabaseValueTypeManager.SystemManager.GetTypeDescriptionObject(type).FromStream_Obj.
        /// </summary>
        static object ReadValue(Type type, byte[] data)
        {
            Type manager = Type.GetType("DaldeVia.Data.DatabaseValueTypeManager, DaldeVia.Data", true);
            Assembly assembly = manager.Assembly;
            object system = manager.GetProperty("SystemManager").GetValue(null, null);
            object format = manager.GetMethod("GetTypeDescriptionObject").Invoke(system, new object[] { type });
            object source = Activator.CreateInstance(assembly.GetType("DaldeVia.Data.IO.StreamCounterOverrider", true), new MemoryStream(data));
            return assembly.GetType("DaldeVia.Data.IDatabaseValueTypable", true).GetMethod("FromStream_Obj").Invoke(format, new[] { source });
        }
    }
}
