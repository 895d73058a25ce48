/*
 * Turns a patch package into executable steps for an installed product. Construction wraps the
 * target package in an ApplicationInstallService and lets each registered patch plugin add its
 * handlers, keyed by item id. GeneratePatchInstaller picks the patch sequence matching the
 * package's current version and walks its sections depth first. It adds one DelegateInvokerStep
 * per item to the target sequencer, then a final step that copies the new product information onto
 * the package.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

using DaldeVia.Data;
using DaldeVia.Deployment.Helpers;
using DaldeVia.Extentions;
using DaldeVia.IO;
using DaldeVia.Data.Collections;

using DaldeVia.Deployment.Sequencers;
using DaldeVia.Deployment.Package;
using DaldeVia.Windows;
using DaldeVia.IO.Utils.BackupStorage;
using DaldeVia.Deployment.Sequencers.Standards;


using DaldeVia.Deployment.Package.Patch;

namespace DaldeVia.Deployment.Installers
{
    public class PatchInstaller : MarshalByRefObject
    {
        /// <summary>
        /// Extension key under which PatchInstallHandlerPlugin instances are looked up in the
        /// default extensions registry.
        /// </summary>
        public const string PatchInstallHandlerId = "{F71D803C-62FF-49a8-89BE-D5533B38E802}";
        
        /// <summary>
        /// Loads this assembly's extensions into the default registry once for the type, before any
        /// constructor asks the registry for plugins.
        /// </summary>
        static PatchInstaller()
        {
            ExtentionsMem.DefaultExtentionsMem.LoadAssembly(Assembly.GetExecutingAssembly());
        }

        private InstallationPackage targetPackage = null;
        public virtual InstallationPackage Package
        {
            get { return targetPackage; }
        }


        private ApplicationInstallService service = null;

        public virtual ApplicationInstallService InstallService
        {
            get { return service; }
        }

        public PatchInstaller(InstallationPackage targetPackage)
        {
            this.targetPackage = targetPackage;
            service = new ApplicationInstallService(targetPackage);

            // Plugins are expected to fill Handlers here. An item whose id no plugin registered
            // fails later, during generation.
            foreach (PatchInstallHandlerPlugin ipu in ExtentionsMem.DefaultExtentionsMem.getExtentions(PatchInstallHandlerId).Values)
            {
                ipu.InstallHandler(this);
            }
        }

        /// <summary>
        /// Filled by plugins during construction and looked up by each item's ItemId.
        /// </summary>
        Dictionary<NotCaseSensitiveString, PatchInstallHandler> handlers = new Dictionary<NotCaseSensitiveString, PatchInstallHandler>();

        public virtual Dictionary<NotCaseSensitiveString, PatchInstallHandler> Handlers
        {
            get { return handlers; }
        }

        public virtual void  GeneratePatchInstaller(PatchPackage patch , DefaultSequencer target)
        {
            ArgumentsHelper.CheckNullArg(patch, "patch");
            ArgumentsHelper.CheckNullArg(target, "target");

            // With throwOnError true, this throws if no sequence or several sequences start from
            // the package's current version and minor version.
            PatchSequence sequence = patch.FindPatchSequence(this.Package.ProductVersion, this.Package.ProductMinorVersion, true);
            


            // A change of product guid is refused before any step is added to target.
            if (sequence.NewProductInfo.ProductGuid != sequence.OldProductInfo.ProductGuid)
                throw new NotSupportedException("La mise à jour des ProductGuid lors de la mise à jour n'est pas supporté");

            // Item steps are added first in section order. The package information step is
            // appended after all of them, so it runs only once every item step has run.
            GeneratePatchForSection(target , sequence.PrimarySection);
            // The delegate runs when the step executes, not now; it captures sequence and this.
            target.Schemas.Add(new DelegateInvokerStep(
                delegate(ISequencerCallBack callBack){
                    this.Package.ProductAuthor = sequence.NewProductInfo.ProductAuthor;
                    this.Package.ProductCompany = sequence.NewProductInfo.ProductCompany;
                    this.Package.ProductDescription = sequence.NewProductInfo.ProductDescription;
                    this.Package.ProductMinorVersion = sequence.NewProductInfo.ProductMinorVersion;
                    this.Package.ProductName = sequence.NewProductInfo.ProductName;
                    this.Package.ProductUrl = sequence.NewProductInfo.ProductUrl;
                    this.Package.ProductVersion = sequence.NewProductInfo.ProductVersion;
                }
                , "Mise à jour ...",
                "Mise à niveau des informations du package"
                ));

            // Commit scheduling is added to the install service's own sequencer, not to target.
            service.Sequencer.AddSheduleCommitSequence();
        }


        /// <summary>
        /// Depth first: a section's own items come before its children. For example, the root items
        /// come first, then child A and all of A's descendants, then child B.
        /// </summary>
        void GeneratePatchForSection(DefaultSequencer target, PatchSection patchSection)
        {
            GeneratePatchItemsData(target, patchSection);
            foreach (PatchSection cl in patchSection.Childs)
            {
                GeneratePatchForSection(target, cl);
            }
        }

        void GeneratePatchItemsData(DefaultSequencer target, PatchSection patchSection)
        {
            for (int i = 0; i < patchSection.Items.Count; i++)
            {
                GeneratePatchItemData(target, patchSection.Items[i] );
            }
        }

        /// <summary>
        /// An unknown item id throws NotSupportedException during generation, and steps already
        /// added to target stay there. Caption and description are read now, while HandleKey runs
        /// only when the step executes.
        /// </summary>
        void GeneratePatchItemData(DefaultSequencer target, PatchItem patchItem)
        {
            PatchInstallHandler patchHandler = null;

            if (!Handlers.TryGetValue(patchItem.ItemId, out patchHandler))
                throw new NotSupportedException(string.Format("Patch itemId : {0}" , patchItem.ItemId));

            target.Schemas.Add(new DelegateInvokerStep(delegate(ISequencerCallBack callBack) { patchHandler.HandleKey(patchItem); }, patchHandler.GetItemCaption(patchItem) , patchHandler.GetItemDescription(patchItem)));
        }
    }
}
