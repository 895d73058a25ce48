using System;
using DaldeVia.Deployment.Package;
using DaldeVia.IO.Utils.VFS;
using DaldeVia.Data;

namespace DaldeVia.Deployment.Listers
{
    /// <summary>
    /// This class is a generic lister object for package components containing
    /// installation files and corresponding installation media artifacts.
    /// </summary>
    public class ListersComponentFilesDescriptors : MarshalByRefObject
    {
        /// <summary>
        /// Gets the component.
        /// </summary>
        /// <value>The component.</value>
        public virtual PackageComponent Component
        { get { return this.component; } }
        /// <summary>
        /// Gets the Files Descriptors directory IO image.
        /// </summary>
        /// <value>The element file descriptors archive.</value>
        public virtual IVFSIOImage DescriptorsArchive
        { get { return this.ioImage; } }

        /// <summary>
        /// There is no setter, so the component and the image derived from it stay fixed for the
        /// life of the object.
        /// </summary>
        private PackageComponent component;
        private IVFSIOImage ioImage;

        /// <summary>
        /// Initializes a new instance of the <see cref="ListersComponentFilesDescriptors"/> class.
        /// </summary>
        /// <param name="component">The component.</param>
        public ListersComponentFilesDescriptors(PackageComponent component)
        {
            this.component = component;
            ArgumentsHelper.CheckNullArg(component, "component");
            // Descriptors live under the component's "Files" child key, and each instance opens
            // its own image over that key.
            ioImage = new StdVFSIOImage(component.ElementsKey.Child("Files"));
        }
        /// <summary>
        /// Closes the internal archive underlaying image.
        /// </summary>
        public virtual void Close()
        {
            // This closes the image opened in the constructor. The Component property still
            // returns its value afterwards.
            this.DescriptorsArchive.Close(false);
        }

    }
}
