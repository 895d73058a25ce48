using System;
using System.Collections.Generic;
using DaldeVia.Deployment.Installers.DreamPlugins;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;

namespace DaldeVia.Deployment.Installers.DreamPlugins
{
	/// <summary>
	/// Une classe abstraite ayant un fonctionnement de base pour stocker une liste de plugins connus et ayant une liste de "RuntimeContextProperties",
	/// un dictionnaire de proprietés disponiblent au runtime.
	/// </summary>
	public 
		abstract class DreamPluggableObject<T>
		: MarshalByRefObject
		where T : DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces.IDaldeVia_Plugin
	{
        private Dictionary<string, object> runtimeContextProperties;
		
		/// <summary>
		/// Retourne le guid des modèles de plugins.
		/// </summary>
		public abstract Guid PluginsGuid { get; }
		
		private List<T> supportedPlugins = new List<T>();

		public DreamPluggableObject() {
			// Property keys are compared without regard to case.
			RuntimeContextProperties = new Dictionary<string,object>(StringComparer.OrdinalIgnoreCase);
		}
		
		public virtual List<T> SupportedPlugins { get { return supportedPlugins; } }
		public virtual void LoadFromEngine(DaldeVia.Deployment.Installers.DreamPlugins.DreamPluginsEngine engine) { 
			// Appends without clearing, so calling this twice duplicates the plugins.
			SupportedPlugins.AddRange(engine.GetModelsOf<T>(PluginsGuid)); 
		}
		
		public delegate void ForEachMethodInvoker(T actualPlugin);
		public virtual void ExecuteForEachPlugins(ForEachMethodInvoker method)
		{
			// A null delegate is ignored rather than throwing.
			if (method == null)
				return;
			
			// The list must not be changed from inside the delegate, or the enumeration throws.
			foreach (T actual in SupportedPlugins)
			{
				method(actual);
			}
		}

        

        public virtual Dictionary<string, object> RuntimeContextProperties 
		{ 
		    get { return runtimeContextProperties; } 
		    protected set { this.runtimeContextProperties = value; }
		}
	}
	
}
