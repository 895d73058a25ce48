/*
 * Represents a patch section's items as database-backed objects. PatchItemList creates each child
 * PatchItem and hands it the list's own section. Each item keeps its section and the "_data" child
 * of its key.
 */
using System;
using DaldeVia.Data;
using DaldeVia.Data.Models;
using DaldeVia.Data.Models.Generated;

namespace DaldeVia.Deployment.Package.Patch
{
 public class PatchItemList : GenericDbObjectList<PatchItem>
 {
  private PatchSection parent;
  public virtual PatchSection Parent
  {
   get { return parent; }
  }

  public PatchItemList(PatchSection parent, IDataEntry entry) : base(entry)
  {
   ArgumentsHelper.CheckNullArg(parent, "parent");
   this.parent = parent;
  }

  protected override PatchItem protectedGetChild(IDataEntry entry)
  {
   return new PatchItem(parent, entry);
  }
 }

 public class PatchItem : SerializableDbObjectAttributed
 {
  private PatchSection parent;
  public virtual PatchSection Parent
  {
   get { return parent; }
  }

  private IDataEntry i_data = null;
  /// <summary>
  /// Starts empty, and the constructor does not read it from the entry.
  /// </summary>
  private string itemId = "";

  public PatchItem(PatchSection parent, IDataEntry key)
   : base(key)
  {
   ArgumentsHelper.CheckNullArg(parent, "parent");
   this.parent = parent;
   // The item's payload sits under its own key's "_data" child and is reached through ItemData,
   // which is excluded from serialization.
   i_data = key.Child("_data");
  }

  protected override bool SerializePropertiesByDefault
  {
   get
   {
    return true;
   }
  }

  [DSSerializableIgnore]
  public virtual IDataEntry ItemData
  {
   get { return i_data; }
  }

  public virtual string ItemId
  {
   get { return itemId; }
   // Every assignment is saved at once under "ItemId", even when the value is unchanged.
   set { itemId = value; this.Save("ItemId"); }
  }
 }
}
