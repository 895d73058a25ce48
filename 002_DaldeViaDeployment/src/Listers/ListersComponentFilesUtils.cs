using System;
using DaldeVia.IO.Utils.VFS;
using DaldeVia.Data;
using DaldeVia.Deployment.Media;
using DaldeVia.Deployment.Package;

namespace DaldeVia.Deployment.Listers
{
    /// <summary>
    /// Utilites for element data manipulation for elements holding component files.
    /// </summary>
    public class ListersComponentFilesUtils : MarshalByRefObject
    {
        /// <summary>
        /// Assign a MediaFileReference for the data of the desciptor element
        /// </summary>
        /// <param name="DescriptorElement"></param>
        /// <param name="reference"></param>
        public virtual void AssignElementData(IVFSElement DescriptorElement, MediaFileReference reference)
        {
            // Both arguments are checked before the write, so a null reference is never stored in
            // the "Data" field.
            ArgumentsHelper.CheckNullArg(DescriptorElement, "DescriptorElement");
            ArgumentsHelper.CheckNullArg(reference, "reference");
            //now assign reference to data
            DescriptorElement.Meta["Data"].setValue(reference);
        }

        /// <summary>
        /// Sets the value of embedded element data value.
        /// </summary>
        /// <param name="DescriptorElement">The descriptor element.</param>
        /// <param name="newIsEmbeddedElement">if set to <c>true</c> [new is embedded element].</param>
        public virtual void SetEmbeddedElementDataValue(IVFSElement DescriptorElement, bool newIsEmbeddedElement)
        {
            // Unlike the reader below, this does not check DescriptorElement for null before
            // writing the "EmbeddedData" flag.
            DescriptorElement.Meta["EmbeddedData"].setValue<bool>(newIsEmbeddedElement);
        }

        /// <summary>
        /// Checks if the specified element contains embedded data.
        /// </summary>
        /// <param name="DescriptorElement">The descriptor element.</param>
        /// <returns></returns>
        public virtual bool IsEmbeddedElementData(IVFSElement DescriptorElement)
        {
            ArgumentsHelper.CheckNullArg(DescriptorElement, "DescriptorElement");
            // An element that was never given the "EmbeddedData" field counts as not embedded.
            if (DescriptorElement.Meta.FieldExists("EmbeddedData"))
            {
                // False is the fallback, so a value that cannot be read as a bool also means not
                // embedded.
                return DatabaseUtils.SafeGetBool(DescriptorElement.Meta["EmbeddedData"], false);
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Retrieve elements embedded data
        /// </summary>
        /// <param name="DescriptorElement"></param>
        /// <returns></returns>
        public virtual IStreamObject RetrieveElementEmbeddedData(IVFSElement DescriptorElement)
        {
            // The flag lives in "EmbeddedData" but the bytes live in "EData". A null return means
            // "not flagged embedded", and the blob is never read in that case.
            if (!this.IsEmbeddedElementData(DescriptorElement))
            {
                return null;
            }
            return DescriptorElement.Meta["EData"].BlobStream;
        }
        /// <summary>
        /// Retrieve a MediaFileReference object that represent the data of the element represented by DescriptorElement
        /// </summary>
        /// <param name="DescriptorElement">Element from which data to be retrieved</param>
        /// <returns>MediaFileReference or NULL if it fail</returns>
        public virtual MediaFileReference RetrieveElementData(IVFSElement DescriptorElement)
        {
            ArgumentsHelper.CheckNullArg(DescriptorElement, "DescriptorElement");
            // A missing "Data" field gives null here instead of reading through the indexer.
            if (!DescriptorElement.Meta.FieldExists("Data"))
            {
                return null;
            }
            // Null is also the fallback for an unreadable value, so callers get null both for a
            // missing field and for one that cannot be read as a MediaFileReference.
            return DatabaseUtils.SafeGetValue(DescriptorElement.Meta["Data"], (MediaFileReference)null);
        }
        /// <summary>
        /// Deletes an element general data
        /// </summary>
        /// <param name="DescriptorElement"></param>
        public virtual void DeleteElementData(IVFSElement DescriptorElement)
        {
            ArgumentsHelper.CheckNullArg(DescriptorElement, "DescriptorFile");
            DescriptorElement.Meta["Data"].Delete();
        }
        /// <summary>
        /// Assigns or remove flag for element
        /// </summary>
        /// <param name="DescriptorElement">DescriptorElement</param>
        /// <param name="Defined">Set flag</param>
        public virtual void SetDefinedDirectory(IVFSElement DescriptorElement, bool Defined)
        {
            // The directory flag uses the element's ValueField rather than a named field.
            // IsDirectoryDefined reads the same field, so the two must change together.
            DescriptorElement.Meta.ValueField.setValue<bool>(Defined);
        }
        /// <summary>
        /// Check if the DescriptorElement is meaning that is defines a directory or not
        /// </summary>
        /// <param name="DescriptorElement">Element to check</param>
        /// <returns>True or False</returns>
        public virtual bool IsDirectoryDefined(IVFSElement DescriptorElement)
        {
            // An unset or unreadable ValueField reads as "no directory defined".
            return DatabaseUtils.SafeGetBool(DescriptorElement.Meta.ValueField,false);
        }

        /// <summary>
        /// Assign target intallation path (format) to element
        /// </summary>
        /// <param name="DescriptorElement">The element</param>
        /// <param name="TargetPathFmt">Target path format</param>
        public virtual void AssignTargetPath(IVFSElement DescriptorElement, string TargetPathFmt)
        {
            // The format string is stored as given in "T". Nothing here expands or checks it.
            DescriptorElement.Meta["T"].Value = TargetPathFmt;
        }

        /// <summary>
        /// Retrieve target path from element
        /// </summary>
        /// <param name="DescriptorElement">Element from which to retrieve</param>
        /// <returns>Path</returns>
        public virtual string RetrieveTargetPath(IVFSElement DescriptorElement)
        {
            // A missing "T" field gives an empty string rather than null, so callers cannot tell
            // "never set" from an empty stored path.
            if (!DescriptorElement.Meta.FieldExists("T"))
            {
                return "";
            }
            return DescriptorElement.Meta["T"].Value;
        }
        /// <summary>
        /// Removes a target path
        /// </summary>
        /// <param name="DescriptorElement">Element to target</param>
        public virtual void DeleteTargetPath(IVFSElement DescriptorElement)
        {
            DescriptorElement.Meta["T"].Delete();
        }
    }
}
