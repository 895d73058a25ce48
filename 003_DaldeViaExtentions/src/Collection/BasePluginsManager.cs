using System;
using DaldeVia.Extentions;

namespace DaldeVia.Extentions.Collection
{

    /// <summary>
    /// implémente le fonctionnement de base de l'extention
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class BasePluginsManager<T>: MarshalByRefObject where T : ExtentionModel
    {

        public virtual BasePluginsCollection Collection
        {
            get
            {
                return collection;
            }
        }
        /// <summary>
        /// Contient les pluginx qui ont été correctement chargés
        /// </summary>
        private BasePluginsCollection collection = null;
        private System.Collections.Generic.List<BasePluginElement<T>> runningPlugins = new System.Collections.Generic.List<BasePluginElement<T>>();
        private System.Collections.Generic.List<BasePluginElement<T>> invalidPlugins = new System.Collections.Generic.List<BasePluginElement<T>>();


        /// <summary>
        /// The field is assigned before the null check, but a null collection still throws from the
        /// constructor.
        /// </summary>
        public BasePluginsManager(BasePluginsCollection collection)
        {
            this.collection = collection;
            ArgumentsHelper.CheckNullArg(collection, "collection");

        }

        protected abstract BasePluginElement<T> CreatePluginElement(string file);

        /// <summary>
        /// Plugin qui ont été charge et entièrement charger dans l'app
        /// </summary>
        public virtual System.Collections.Generic.List<BasePluginElement<T>> RunningPlugins { get { return runningPlugins; } }
        
        /// <summary>
        /// Plugin qui ont été charge mais n'ont pas pu démarrer complétement
        /// </summary>
        public virtual System.Collections.Generic.List<BasePluginElement<T>> InvalidPlugins { get { return invalidPlugins; } }

        /// <summary>
        /// Every plugin folder is registered first, so dependencies shared between plugins resolve
        /// whatever order the files are loaded in.
        /// </summary>
        public virtual void LoadCollectionPlugins()
		{
			BasePluginElement<T> currentPlugin = null;

			// ajoute les dirs
            foreach (string file in collection.PluginFiles)
            {
                // Missing or empty paths are skipped here but still passed to CreatePluginElement
                // in the next loop.
                if (file != null && file != "" && System.IO.File.Exists(file))
                {
                    System.IO.FileInfo f = new System.IO.FileInfo(file);
                    ExtentionsMem.AddSearchDir(System.IO.Path.GetDirectoryName(f.FullName));
                }
            }

            foreach (string file in collection.PluginFiles)
			{
				currentPlugin = CreatePluginElement(file);
				currentPlugin.LoadExtention();
				// Classification relies only on LastError; a plugin that loaded no extensions but
				// raised no error counts as running.
				if (currentPlugin.LastError != null)
					InvalidPlugins.Add(currentPlugin);
				else
					RunningPlugins.Add(currentPlugin);
			}
		}
    }
}
