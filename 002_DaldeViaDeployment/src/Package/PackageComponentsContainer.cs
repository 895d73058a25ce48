namespace DaldeVia.Deployment.Package
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows.Forms;

    using DaldeVia.Data;
    using DaldeVia.Data.Models;

    /// <summary>
    /// Cette classe représente un conteneur de paquetage pour les composants de produit à installer.
    /// </summary>
    /// <remarks>
    /// <note type="important">Les composants d'installation d'un produit (Component) sont sauvegardés 
    /// dans un conteneur de paquetage (Package Components Container) à part du produit a
    /// installer.</note>
    /// <para>Les composants sont numérotés par ID de fonction GUID et consiste de plusieurs propriétés,
    /// modules de fusion et fonctions d'installation. Les composants sont traitées par ordre descendant
    /// et peut être configuré par un composant parent.</para>
    /// </remarks>
    public class PackageComponentsContainer : CustomDbObject
    {
        private InstallationPackage parentPackage = null;
        /// <summary>
        /// Cache of loaded components keyed by their real data entry, so every load of the same
        /// entry returns the same PackageComponent instance until its key is removed through
        /// internalDeleteFromRunningComponent.
        /// </summary>
        protected Dictionary<IDataEntry, PackageComponent> runningComponents = new Dictionary<IDataEntry, PackageComponent>();
        public PackageComponentsContainer(IDataEntry entry, InstallationPackage parentPackage)
            : base(entry, new Dictionary<string, object>())
        {
            this.parentPackage = parentPackage;
            // "Register" holds one link entry per component that points at where the component is
            // really stored. "Components" holds the top-level component entries, named by their
            // GUID string.
            this.componentsRegister = this.Key.Child("Register");
            this.componentsChilds = this.Key.Child("Components");
        }

        public virtual InstallationPackage ParentPackage
        {
            get { return this.parentPackage; }
        }

        private IDataEntry componentsChilds;
        private IDataEntry componentsRegister;
        protected virtual IDataEntry ComponentsChilds
        {
            get { return componentsChilds; }
        }
        protected virtual IDataEntry ComponentsRegister
        {
            get { return componentsRegister; }
        }

        /// <summary>
        /// Trouve un composant par ID de fonction GUID. La fonction lève une exception si le composant n'est pas trouvé. 
        /// </summary>
        /// <param name="ComponentGuid">GUID du composant à trouver</param>
        /// <returns>Le composant trouvé.</returns>
        public virtual PackageComponent FindComponent(Guid ComponentGuid)
        {
            // The register entry is only a link. The component is built from the link's target, so
            // the cache key is the real entry and not the link.
            IDataEntry entry = GetComponentEntry(ComponentGuid);
            if (entry == null)
                throw new PackageComponentNotFoundException(ComponentGuid.ToString());
            IDataEntry key = entry.HardLinkTargetEntry;
            return internalLoadComponent(key);
        }

        /// <summary>
        /// Charge un composant depuis son entrée véritable dans la Base de Données.
        /// </summary>
        /// <param name="realComponent">Entrée du composant à charger</param>
        /// <returns>Le composant chargé</returns>
        internal PackageComponent internalLoadComponent(IDataEntry realComponent)
        {
            ArgumentsHelper.CheckNullArg(realComponent, "realComponent");
            // A cache hit returns the existing instance, so the parent lookup below is not
            // repeated.
            if (this.runningComponents.ContainsKey(realComponent))
                return runningComponents[realComponent];

            PackageComponent parent = null;
            IDataEntry parentEntry = realComponent.Parent;

            // A parent is loaded, recursively and so also cached, only when the parent entry lies
            // strictly below the Components root. An entry placed directly under that root gets a
            // null parent.
            if (parentEntry != null)
                if (parentEntry != this.componentsChilds)
                    if (parentEntry.IsChildOf(this.componentsChilds))
                        parent = internalLoadComponent(parentEntry);

            PackageComponent pComponent = new PackageComponent(this, parent, realComponent);

            // Stored only after its parents are loaded, so an ancestor is always cached before its
            // descendants.
            this.runningComponents[realComponent] = pComponent;
            return pComponent;
        }

        /// <summary>
        /// Recherche à travers tous les composants distincts pour trouver où le composant demandé est physiquement stocké
        /// </summary>
        /// <param name="ComponentGuid">GUID du composant à chercher (Hard Link)</param>
        /// <returns>L'entrée de la Base de Données du composant à chercher</returns>
        protected virtual IDataEntry GetComponentEntry(Guid ComponentGuid)
        {
            // An empty GUID means no component. FindComponent then throws not found, and
            // ComponentExists returns false.
            if (ComponentGuid == Guid.Empty)
                return null;

            string sgComponentGuid = ComponentGuid.ToString();
            IDataEntry tEntry = null;
            //Parcours les composants distincts (enregistrés) jusqu'a ce que le composant qui satisfait soit trouvé
            foreach (string iComponentName in this.componentsRegister.ChildNames)
            {
                tEntry = this.componentsRegister.Child(iComponentName);
                if (tEntry.HardLinkTargetEntry.Name.Equals(sgComponentGuid, StringComparison.OrdinalIgnoreCase))
                    return tEntry;
            }
            return null;
        }

        /// <summary>
        /// Retourne un module de fusion selon les options demandées.
        /// </summary>
        /// <param name="startComponent">Composant de démarrage de la recherche</param>
        /// <param name="moduleGuid">GUID du module de fusion à rechercher</param>
        /// <param name="backwardSearch">option de recherche</param>
        /// <returns>Le module de fusion trouvé ou null si la recherche echoue</returns>
        public virtual PackageMergeModule FindMergeModule(PackageComponent startComponent, Guid moduleGuid, bool backwardSearch)
        {
            ArgumentsHelper.CheckNullArg(startComponent, "startComponent");
            // The empty GUID is rejected here rather than searched for.
            if (moduleGuid == Guid.Empty)
                throw new ArgumentNullException("moduleGuid");

            PackageMergeModule tModule = this.FindMergeModuleInternal(startComponent, moduleGuid);
            if (tModule != null)
                return tModule;

            // A backward search climbs the parent chain, checking only each ancestor's own
            // modules. A forward search goes depth-first through the children, in ChildComponents
            // order, and returns the first match.
            if (backwardSearch)
            {
                if (startComponent.ParentComponent == null)
                    return null;
                return FindMergeModule(startComponent.ParentComponent, moduleGuid, true);
            }
            else
            {
                PackageMergeModule results = null;
                foreach (Guid childGuid in startComponent.ChildComponents)
                {
                    // Each child is resolved with creation disabled, so a search never adds
                    // components.
                    results = FindMergeModule(startComponent.Component(childGuid, false), moduleGuid, false);
                    if (results != null)
                        return results;
                }
            }
            return null;
        }
        /// <summary>
        /// Recherche un module de fusion dans le composant courant seulement
        /// </summary>
        /// <param name="component">Composant à rechercher le module</param>
        /// <param name="moduleGuid">GUID du module de fusion recherché</param>
        /// <returns>Le module de fusion trouvé ou null si rien n'est trouvé</returns>
        protected virtual PackageMergeModule FindMergeModuleInternal(PackageComponent component, Guid moduleGuid)
        {
            // Matches on ModuleGuid only. The first module in MergeModules order wins.
            foreach (PackageMergeModule currentModule in component.MergeModules.Childs)
                if (currentModule.ModuleGuid.Equals(moduleGuid))
                    return currentModule;
            return null;
        }


        /// <summary>
        /// Dropping the cache entry makes the next load build a new instance. A key that is not
        /// cached is ignored.
        /// </summary>
        protected virtual void DeleteFromRunningComponent(IDataEntry lkey)
        {
            this.internalDeleteFromRunningComponent(lkey);
        }
        internal void internalDeleteFromRunningComponent(IDataEntry lkey)
        {
            if (this.runningComponents.ContainsKey(lkey))
                runningComponents.Remove(lkey);
        }

        /// <summary>
        /// Obtient la racine du composant
        /// </summary>
        public virtual PackageComponent RootComponent
        {
            get { return this.FindComponent(this.RootComponentGuid); }
        }

        /// <summary>
        /// Obtient ou défini le GUID de la fonction de composant d'installation racine.
        /// </summary>
        public virtual Guid RootComponentGuid
        {
            // An unset value reads as Guid.Empty, so RootComponent throws not found until a root
            // is assigned.
            get { return this.Key["RootComponent"].SafeGetValue<Guid>(Guid.Empty); }
            set { this.Key["RootComponent"].setValue<Guid>(value); }
        }

        /// <summary>
        /// Vérifie si le composant identifié par ComponentGuid existe dans le registre.
        /// </summary>
        /// <param name="ComponentGuid">GUID du composant à trouver</param>
        /// <returns>Vrai si la fonction existe</returns>
        public virtual bool ComponentExists(Guid ComponentGuid)
        {
            return GetComponentEntry(ComponentGuid) != null;
        }

        internal PackageComponent internalCreateComponent(IDataEntry dataEntry, Guid ComponentGuid)
        {
            // Takes the lowest free numeric name. For example, with "0", "1" and "3" present, the
            // new link is "2", so gaps are reused.
            int index = 0;

            while (this.componentsRegister.ChildExists(index.ToString()))
                index++;
            IDataEntry refEnt = this.componentsRegister.Child(index.ToString());
            refEnt.HardLinkTarget = dataEntry.FullName;
            refEnt.DeleteKeyOnDeleteLink = true;

            return internalLoadComponent(dataEntry);
        }

        public virtual System.Guid[] Components
        {
            get
            {
                List<Guid> res = new List<Guid>();
                foreach (string cName in componentsRegister.ChildNames)
                {
                    try
                    {
                        Guid curr = new Guid(componentsRegister.Child(cName).HardLinkTargetEntry.Name);
                        // Several links may point at the same target, and that GUID is listed
                        // once. Link targets whose name does not parse as a GUID are skipped.
                        if (!res.Contains(curr))
                            res.Add(curr);
                    }
                    catch
                    { }
                }
                return res.ToArray();
            }
        }

        public virtual System.Guid[] ChildComponents
        {
            get
            {
                List<Guid> res = new List<Guid>();
                foreach (string cName in this.componentsChilds.ChildNames)
                {
                    try
                    {
                        // Child entries whose name is not a GUID are skipped rather than failing
                        // the whole list.
                        res.Add(new Guid(cName));
                    }
                    catch
                    { }
                }
                return res.ToArray();
            }
        }

        /// <summary>
        /// Obtient (ou crée) un composant locale exclusif. Note, ne pas utiliser pour faire une recherche distincte.
        /// Utilisez Component.FindComponent() Pour trouver un composant exclusif.
        /// </summary>
        /// <param name="ComponentGuid">Composant à obtenir</param>
        /// <param name="canCreate">Autoriser création de composant? Si les moyens de création sont désactivés, une exception sera levée si le composant demandé n'existe pas.</param>
        /// <param name="canSearch">Autoriser la recherche exclusive ? Effectue une recherche de récomposition dans le cas ou le composant est activé pour chercher.</param>       
        /// <returns>Le composant demandé.</returns>
        public virtual PackageComponent Component(Guid ComponentGuid, bool CanCreate, bool CanSearch)
        {
            // Only direct children of this container are returned or created here. A GUID
            // registered elsewhere is returned only when CanSearch is true.
            if (ComponentGuid == Guid.Empty)
                throw new ArgumentNullException("ComponentGuid");
            if (!this.componentsChilds.ChildExists(ComponentGuid.ToString()))
            {
                if (ComponentExists(ComponentGuid))
                {
                    if (CanSearch)
                        return FindComponent(ComponentGuid);
                    else if (CanCreate)
                        throw new PackageComponentAlreadyExistsException(ComponentGuid.ToString());
                    else
                        throw new PackageComponentNotFoundException("direct:" + ComponentGuid.ToString());
                }
                else
                {
                    if (!CanCreate)
                        throw new PackageComponentNotFoundException(ComponentGuid.ToString());
                    else
                        return internalCreateComponent(this.componentsChilds.Child(ComponentGuid.ToString()), ComponentGuid);
                }
            }
            else
                return internalLoadComponent(this.componentsChilds.Child(ComponentGuid.ToString()));
        }
        internal PackageComponent internalGetComponent(PackageComponent packageComponent, IDataEntry Key, Guid ComponentGuid, bool CanCreate)
        {
            if (ComponentGuid == Guid.Empty)
                throw new ArgumentNullException("ComponentGuid");

            if (!packageComponent.ChildComponentExists(ComponentGuid))
            {
                if (!CanCreate)
                    throw new ChildComponentNotFoundException(ComponentGuid.ToString());
                else 
                {
                    // GUIDs are unique across the whole register. A child cannot be created with a
                    // GUID already used anywhere else in the package.
                    if (this.ComponentExists(ComponentGuid))
                        throw new PackageComponentAlreadyExistsException(ComponentGuid.ToString());
                    return internalCreateComponent(Key.Child(ComponentGuid.ToString()), ComponentGuid);
                }
            }
            else
                return FindComponent(ComponentGuid);
        }
    }
}
