using System;
using System.Collections.Generic;
using DaldeVia.Luna.BaseTypes;

namespace DaldeVia.Data
{
    /// <summary>
    /// Lectures de champs avec valeur par défaut, et copie d'entrées ou de bases.
    /// </summary>
    public static class DatabaseUtils
    {
        public static T SafeGetValue<T>(this IDataField field, T defaultValue)
        {
            return SafeGetValue<T>(field, defaultValue, false);
        }

        /// <summary>
        /// Valeur du champ, ou defaultValue s'il est vide ou illisible ; avec assignDefault, la
        /// valeur par défaut est alors écrite dans le champ (s'il est modifiable).
        /// </summary>
        public static T SafeGetValue<T>(this IDataField field, T defaultValue, bool assignDefault)
        {
            if (field == null) return defaultValue;
            if (!field.IsNullValue)
            {
                try
                {
                    return field.getValue<T>();
                }
                catch (Exception)
                {
                }
            }
            if (assignDefault && !field.ReadOnly) field.setValue<T>(defaultValue);
            return defaultValue;
        }

        public static bool SafeGetBool(this IDataField field, bool defaultValue)
        {
            return SafeGetValue<bool>(field, defaultValue);
        }

        public static void Merge(IDatabase source, IDatabase target, bool fields, bool value, bool properties, bool childs, bool sequentialChilds, bool clearTarget)
        {
            Merge(source.RootKey, target.RootKey, fields, value, properties, childs, sequentialChilds, clearTarget);
        }

        public static void Merge(IDataEntry source, IDataEntry target, bool clearTarget)
        {
            Merge(source, target, true, true, true, true, true, clearTarget);
        }

        /// <summary>
        /// Copie source dans target : ses champs nommés (fields), son champ valeur (value), ses
        /// propriétés, ses enfants et ses enfants séquentiels, les sous-entrées étant copiées
        /// entières. Ce que target a de plus est gardé, sauf avec clearTarget qui la vide d'abord.
        /// Une sous-entrée qui est un lien reste un lien vers le même chemin, posé une fois tout
        /// le reste copié, car sa cible doit alors exister.
        /// </summary>
        public static void Merge(IDataEntry source, IDataEntry target, bool fields, bool value, bool properties, bool childs, bool sequentialChilds, bool clearTarget)
        {
            ArgumentsHelper.CheckNullArg(source, "source");
            ArgumentsHelper.CheckNullArg(target, "target");
            List<KeyValuePair<IDataEntry, IDataEntry>> links = new List<KeyValuePair<IDataEntry, IDataEntry>>();
            Merge(source, target, fields, value, properties, childs, sequentialChilds, clearTarget, links);
            foreach (KeyValuePair<IDataEntry, IDataEntry> link in links)
            {
                link.Value.HardLinkTarget = link.Key.HardLinkTarget;
                link.Value.DeleteKeyOnDeleteLink = link.Key.DeleteKeyOnDeleteLink;
            }
        }

        private static void Merge(IDataEntry source, IDataEntry target, bool fields, bool value, bool properties, bool childs, bool sequentialChilds, bool clearTarget, List<KeyValuePair<IDataEntry, IDataEntry>> links)
        {
            if (clearTarget) target.ClearAll();
            if (value) CopyField(source.ValueField, target.ValueField);
            if (fields)
                foreach (string name in source.FieldNames)
                    CopyField(source[name], target[name]);
            if (properties)
                foreach (string name in source.PropertyNames)
                    MergeEntry(source.Property(name), target.Property(name), links);
            if (childs)
                foreach (string name in source.ChildNames)
                    MergeEntry(source.Child(name), target.Child(name), links);
            if (sequentialChilds)
                foreach (IDataSequentialChild child in source.GetSequentialChildEnumerator())
                {
                    IDataSequentialChild copy = target.AddNewSequentialChild();
                    CopyField(child.PrimaryField, copy.PrimaryField);
                    CopyField(child.SecondaryField, copy.SecondaryField);
                }
        }

        private static void MergeEntry(IDataEntry source, IDataEntry target, List<KeyValuePair<IDataEntry, IDataEntry>> links)
        {
            if (source.IsHardLink)
                links.Add(new KeyValuePair<IDataEntry, IDataEntry>(source, target));
            else
                Merge(source, target, true, true, true, true, true, false, links);
        }

        /// <summary>
        /// Ajoute à la base target les champs internes de source qu'elle n'a pas.
        /// </summary>
        public static void UpdateInternalDatabaseFields(IDatabase source, IDatabase target)
        {
            foreach (string name in source.InternalRootKey.FieldNames)
                if (!target.InternalRootKey.FieldExists(name))
                    CopyField(source.InternalRootKey[name], target.InternalRootKey[name]);
        }

        private static void CopyField(IDataField source, IDataField target)
        {
            target.BlobStreamCompressionMethod = source.BlobStreamCompressionMethod;
            CopyStream(source.ValueStream, target.ValueStream);
            CopyStream(source.ReservedStream, target.ReservedStream);
            CopyStream(source.BlobStream, target.BlobStream);
        }

        private static void CopyStream(IStreamObject source, IStreamObject target)
        {
            source.Position = 0;
            target.Position = 0;
            target.SetLength(0);
            MTBufferUtils.CopyStreams(source, target, source.Length);
        }
    }
}
