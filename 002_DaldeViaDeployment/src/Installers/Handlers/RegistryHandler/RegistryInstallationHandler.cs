namespace DaldeVia.Deployment.Installers.DreamWorker.Workers.Registry
{
	using Microsoft.Win32;
	using DaldeVia.Data;
	using DaldeVia.Data.Models;
	using DaldeVia.IO.Utils.VFS;
	using DaldeVia.Deployment.Installers.Handlers;
	using DaldeVia.Deployment.Installers.Interfaces;
	using DaldeVia.Deployment.Package;
	using DaldeVia.Deployment.RegistryApis;
	using DaldeVia.Deployment.Sequencers;
	using DaldeVia.Deployment.Sequencers.Standards;
	
	/// <summary>
	/// Installeur de registre du DefaultSequencer : écrit l'arbre "Registry" d'un composant comme RegistryWorker,
	/// et signale chaque écriture par OnRegistryAction pour que le RollBackHandler du composant sache la défaire.
	/// </summary>
	public class RegistryInstallationHandler : BaseInstallerEventHandler
	{
		public RegistryInstallationHandler(PackageInstallerProvider provider) : base(provider) {}
		
		/// <summary>PreDatabaseInstall (0 the sequencer, 1 the component) comes while the schemas are built:
		/// the registry step is queued then and runs with the other steps.</summary>
		public override void OnExtendedEvent(InstallerHandler_ExtendedEvent eventCode, object[] parameters)
		{
			base.OnExtendedEvent(eventCode, parameters);
			if (eventCode != InstallerHandler_ExtendedEvent.PreDatabaseInstall) return;
			ISequencer sequencer = (ISequencer)parameters[0];
			PackageComponent component = (PackageComponent)parameters[1];
			if (!component.ElementsKey.ChildExists("Registry")) return;
			sequencer.Schemas.Add(new DelegateInvokerStep(new DelegateInvokerStep.DelegateInvokerMethod(delegate(ISequencerCallBack callBack) {
				this.InstallComponentRegistry(component);
			}), component.ComponentName, this.InstallerProvider.GlobalizationService.GetString("Sequencer_RegisteringRegistry")));
		}
		
		/// <summary>Premier niveau : les racines (HKEY_CURRENT_USER, ...) ; en dessous, dossiers = clés, fichiers = valeurs.</summary>
		protected virtual void InstallComponentRegistry(PackageComponent component)
		{
			StdVFSIOImage image = new StdVFSIOImage(component.ElementsKey.Child("Registry"));
			// La base du composant reste ouverte : les enregistrements de roll-back y sont écrits
			image.CloseOwnedDatabaseOnClose = false;
			foreach (IVFSDirectory rootDir in image.RootDrive.Directories)
			{
				if (GetCreationMode(rootDir) == RegistryKeyCreationMode.Never) continue;
				// Une racine inconnue est ignorée ; la racine elle-même n'est pas une clé à créer
				RegistryKey root = RegistryUtils.RetrieveRootKey(rootDir.Name);
				if (root == null) continue;
				try { foreach (IVFSDirectory key in rootDir.Directories) InstallKey(component, root, rootDir, key); }
				finally { root.Close(); }
			}
		}
		
		/// <summary>Each key before its values and subkeys, so the rollback (newest record first) undoes
		/// values, then child keys, then their parents.</summary>
		protected virtual void InstallKey(PackageComponent component, RegistryKey root, IVFSDirectory rootDir, IVFSDirectory key)
		{
			// Never écarte la clé et tout son contenu
			if (GetCreationMode(key) == RegistryKeyCreationMode.Never) return;
			string keyName = key.FullNameFrom(rootDir, false);
			bool exists = RegistryUtils.RegistryKeyExists(root, keyName);
			// Une clé existante sans valeur à écrire n'a rien à changer ni à défaire
			if (MustWrite(key, exists) && !(exists && GetValue(key) == null))
			{
				RaiseRegistryAction(component, exists ? RollBackHandler.RollBackActionId.RegistryUpdateKey : RollBackHandler.RollBackActionId.RegistryCreateKey, key, root, rootDir.Name, keyName);
				RegistryUtils.AssignRegistryValue(root, keyName, "", GetValue(key));
			}
			foreach (IVFSFile value in key.Files)
			{
				exists = RegistryUtils.RegistryValueExists(root, keyName, value.Name);
				if (!MustWrite(value, exists)) continue;
				RaiseRegistryAction(component, exists ? RollBackHandler.RollBackActionId.RegistryUpdateValue : RollBackHandler.RollBackActionId.RegistryCreateValue, value, root, rootDir.Name, keyName);
				RegistryUtils.AssignRegistryValue(root, keyName, value.Name, GetValue(value));
			}
			foreach (IVFSDirectory subKey in key.Directories)
				InstallKey(component, root, rootDir, subKey);
		}
		
		/// <summary>Before the write, so RollBackHandler reads the old value (layout of its OnExtendedEvent).</summary>
		protected virtual void RaiseRegistryAction(PackageComponent component, RollBackHandler.RollBackActionId action, IVFSElement element, RegistryKey root, string rootName, string keyName)
		{
			this.InstallerProvider.InstallerEventsObjects.OnExtendedEvent(InstallerHandler_ExtendedEvent.OnRegistryAction,
				new object[] { component, action, element, root, rootName, keyName });
		}
		
		/// <summary>Un élément sans champ CMode est un PlaceHolder.</summary>
		protected virtual RegistryKeyCreationMode GetCreationMode(IVFSElement obj)
		{
			if (!obj.Meta.FieldExists("CMode")) return RegistryKeyCreationMode.PlaceHolder;
			return obj.Meta["CMode"].SafeGetValue<RegistryKeyCreationMode>(default(RegistryKeyCreationMode));
		}
		
		/// <summary>Règles de RegistryWorker : faut-il écrire cette clé ou cette valeur ?</summary>
		protected virtual bool MustWrite(IVFSElement obj, bool exists)
		{
			switch (GetCreationMode(obj))
			{
				// Une clé PlaceHolder est créée sans valeur, une valeur PlaceHolder n'a rien à écrire
				case RegistryKeyCreationMode.PlaceHolder: return obj is IVFSDirectory;
				case RegistryKeyCreationMode.CreateIfNotExists: return !exists;
				case RegistryKeyCreationMode.OverwriteOnlyIfExists: return exists;
				case RegistryKeyCreationMode.CreateAlways: return true;
				default: return false; // Never
			}
		}
		
		/// <summary>The Value field, or null (key only) for a PlaceHolder or an element without one.</summary>
		protected virtual DynamicObjectType GetValue(IVFSElement elem)
		{
			if (!elem.Meta.FieldExists("Value") || GetCreationMode(elem) == RegistryKeyCreationMode.PlaceHolder) return null;
			return elem.Meta["Value"].SafeGetValue<DynamicObjectType>(null);
		}
	}
}
