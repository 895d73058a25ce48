/*
 * Serializes a DynamicObjectType as a Guid naming its declared type, followed by the value in that
 * type's own format as given by the DatabaseValueTypeManager. The mapping lives under RootKeyName
 * in the database's internal root key, as Types/<assembly-qualified name> holding the Guid and
 * Guids/<Guid> holding the name, so both directions are found by key.
 */
using System;
using DaldeVia.Luna;
using DaldeVia.Luna.Interfaces;
using DaldeVia.Luna.Interfaces.Streams;

namespace DaldeVia.Data.Models
{
    public class DynamicObjectTypeProvider : DatabaseValueType<DynamicObjectType>
    {
        public const string RootKeyName = "RegisteredDynamicTypes";

        private IDatabase database;
        private DatabaseValueTypeManager manager;

        public DynamicObjectTypeProvider(IDatabase database, DatabaseValueTypeManager manager)
        {
            this.database = database;
            this.manager = manager;

            ArgumentsHelper.CheckNullArg(manager, "manager");
            ArgumentsHelper.CheckNullArg(database, "database");
        }

        public override DynamicObjectType FromStream(IStreamObject Source)
        {
            // An empty source stands for a null object, matching ToStream writing nothing for
            // null.
            if (Source.Length < 1)
                return null;

            Guid tm = (Guid)Source.ReadBlock(typeof(Guid));
            var node = database.InternalRootKey.Child(RootKeyName + "/Guids/" + tm.ToString());
            var storedtype = Type.GetType(node.ValueField.Value);

            var desc = manager.GetTypeDescriptionObject(storedtype);

            var value = desc.FromStream_Obj(Source);

            return new DynamicObjectType(storedtype, value);
        }

        public override void ToStream(IStreamObject Target, DynamicObjectType value)
        {
            if (value == null)
                return;
            var type = value.ValueType;
            if (type == null)
                throw new ArgumentNullException("value.ValueType");

            var desc = manager.GetTypeDescriptionObject(type);

            var node = database.InternalRootKey.Child(RootKeyName + "/Types/" + type.AssemblyQualifiedName);
            Guid tm;
            // The first time a type is written it gets a fresh Guid and both mapping entries are
            // created; later writes reuse the stored Guid.
            if (node.ValueField.IsNullValue)
            {
                tm = Guid.NewGuid();
                node.ValueField.setValue<Guid>(tm);
                database.InternalRootKey.Child(RootKeyName + "/Guids/" + tm.ToString()).ValueField.Value = type.AssemblyQualifiedName;
            }
            var valueType = node.ValueField.getValue<Guid>();

            Target.WriteBlock(valueType);

            desc.ToStream_Obj(Target, value.Value);
        }
    }
}
