/*
 * Read-only view of another data entry. Reads go to the DataEntryOverrider base built on the
 * target, while the overridden mutating members throw ReadOnlyException through
 * ExceptionsHelper.CheckReadOnly(true) and never reach the target. Children and properties are
 * requested with creation disabled and wrapped again, so the restriction carries down the tree.
 * Capability queries report the restriction without asking the wrapped entry.
 */
namespace DaldeVia.Data.Transactions
{
    public class ReadOnlyDataEntry : DataEntryOverrider
    {
        public ReadOnlyDataEntry(IDataEntry target)
            : base(target)
        {
        }

        /// <summary>
        /// CheckReadOnly(true) always throws, so referrer changes, clears, deletes, renames and
        /// locks below all fail at the call. Nothing is forwarded to the wrapped entry.
        /// </summary>
        public override void AddReferrer(string targetEntry)
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        /// <summary>
        /// Deletion and write queries answer false directly. Callers that check before acting can
        /// therefore skip the operation instead of reaching the exception.
        /// </summary>
        public override bool CanDelete
        {
            get
            {
                return false;
            }
        }

        public override bool CanDeleteField(IDataField field)
        {
            return false;
        }

        public override bool CanDeleteKey(object key)
        {
            return false;
        }

        /// <summary>
        /// canCreate is forced to false whatever the caller passes, so a missing child is not
        /// created. The result is wrapped so that writes through it fail too, and both Child
        /// overloads behave this way.
        /// </summary>
        public override IDataEntry Child(string ChildName)
        {
            return new ReadOnlyDataEntry(base.Child(ChildName,false));
        }

        public override bool CanWrite(object key)
        {
            return false;
        }

        public override IDataEntry Child(string ChildName, bool canCreate)
        {
            return new ReadOnlyDataEntry(base.Child(ChildName,false));
        }

        public override void ClearAll()
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        public override void ClearAll(object key)
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        public override void ClearAttributes()
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        public override void ClearAttributes(object key)
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        public override void ClearChilds()
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        public override void ClearChilds(object key)
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        public override void ClearFields()
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        public override void ClearFields(object key)
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        public override void ClearProperties()
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        public override void ClearProperties(object key)
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        /// <summary>
        /// The return after CheckReadOnly(true) only satisfies the compiler, because the call
        /// throws first. The same holds for InsertNewSequentialChild, CommitParent and SafeUnLock.
        /// </summary>
        public override IDataSequentialChild AddNewSequentialChild()
        {
            System.ExceptionsHelper.CheckReadOnly(true); return null;
        }

        public override void ClearSequentialChilds()
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        public override void ClearSequentialChilds(object key)
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        public override IDataSequentialChild InsertNewSequentialChild(int index)
        {
            System.ExceptionsHelper.CheckReadOnly(true); return null;
        }

        /// <summary>
        /// Sequential children are returned from the wrapped entry as they are, without a
        /// ReadOnlyDataEntry wrapper, unlike Child and Property.
        /// </summary>
        public override IDataSequentialChild SequentialChild(int index)
        {
            return base.SequentialChild(index);
        }

        public override bool CommitParent()
        {
            System.ExceptionsHelper.CheckReadOnly(true); return false;
        }

        public override void Delete()
        {
            System.ExceptionsHelper.CheckReadOnly(true);
            
        }

        public override void Delete(object key)
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        public override void DeleteAttributesCollection(string name)
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        public override void DeleteChild(object key, string ChildName)
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        public override void DeleteChild(string ChildName)
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        public override void DeleteField(object key, string FieldName)
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        public override void DeleteField(string FieldName)
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        public override void DeleteHardLink()
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        public override void DeleteHardLink(object key)
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        /// <summary>
        /// The get forwards the wrapped value and the set throws. HardLinkTarget and Name follow
        /// the same pattern.
        /// </summary>
        public override bool DeleteKeyOnDeleteLink
        {
            get
            {
                return base.DeleteKeyOnDeleteLink;
            }
            set
            {
                System.ExceptionsHelper.CheckReadOnly(true);
            }
        }

        public override void DeleteProperty(object key, string PropertyName)
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        public override void DeleteProperty(string PropertyName)
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        /// <summary>
        /// Fields are looked up with canCreate false, so a missing field is never created. Both
        /// indexers do the same, and the field object comes back from the wrapped entry unwrapped.
        /// </summary>
        public override IDataField Field(string FieldName)
        {
            return base.Field(FieldName, false);
        }

        public override IDataField Field(string FieldName, bool canCreate)
        {
            return base.Field(FieldName, false);
        }

        public override string HardLinkTarget
        {
            get
            {
                return base.HardLinkTarget;
            }
            set
            {
                System.ExceptionsHelper.CheckReadOnly(true);
            }
        }

        /// <summary>
        /// Attribute collections are opened with creation disabled whatever canCreate says.
        /// </summary>
        public override IDataEntryAttributes LoadAttributesCollection(string name, bool canCreate)
        {
            return base.LoadAttributesCollection(name, false);
        }

        /// <summary>
        /// Locking and unlocking count as writes and throw as well, so no lock is ever taken
        /// through this wrapper.
        /// </summary>
        public override void Lock(object key)
        {
            System.ExceptionsHelper.CheckReadOnly(true); 
        }

        public override string Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                System.ExceptionsHelper.CheckReadOnly(true);
            }
        }

        /// <summary>
        /// Property entries get the same treatment as children: creation is disabled and the result
        /// is wrapped.
        /// </summary>
        public override IDataEntry Property(string PropertyName)
        {
            return new ReadOnlyDataEntry(base.Property(PropertyName,false));
        }

        public override IDataEntry Property(string PropertyName, bool canCreate)
        {
            return new ReadOnlyDataEntry(base.Property(PropertyName, false));
        }

        /// <summary>
        /// Always true, whatever the wrapped entry reports.
        /// </summary>
        public override bool ReadOnly
        {
            get
            {
                return true;
            }
        }

        public override void RemoveReferrer(string targetEntry)
        {
            System.ExceptionsHelper.CheckReadOnly(true);
        }

        public override bool SafeUnLock(object key)
        {
            System.ExceptionsHelper.CheckReadOnly(true); return false;
        }

        public override void setDeleteKetOnDeleteLink(object key, bool newVal)
        {
            System.ExceptionsHelper.CheckReadOnly(true); 
        }

        public override void setHardLinkTarget(object key, string newVal)
        {
            System.ExceptionsHelper.CheckReadOnly(true); 
        }

        public override void setName(object key, string newName)
        {
            System.ExceptionsHelper.CheckReadOnly(true); 
        }

        public override IDataField this[string FieldName, bool canCreate]
        {
            get
            {
                return base[FieldName, false];
            }
        }      
        public override IDataField this[string FieldName]
        {
            get
            {
                return base[FieldName, false];
            }
        }

        public override void UnLock(object key)
        {
            System.ExceptionsHelper.CheckReadOnly(true); 
        }
    }
}
