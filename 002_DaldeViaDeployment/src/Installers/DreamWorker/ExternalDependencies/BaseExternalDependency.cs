using DaldeVia.Extentions;
using DaldeVia.Deployment.Assistants.DreamWizard;
using DaldeVia.Deployment.Installers.DreamWorker.ExternalDependencies;

namespace DaldeVia.Deployment.Installers.DreamWorker.ExternalDependencies
{
	/// <summary>
	/// Default implementation for an external dependency for abstracting a little peacefull DreamWizard.
	/// </summary>
	public abstract class BaseExternalDependency : DefaultExtention, IExternalDependency
	{
		/// <summary>
		/// Guid du type d'extention des dépendances externes
		/// </summary>
		public const string ExtentionsTypeGuid = "{CF5C8D0A-0E9A-4bd8-B05D-4A426F5C85EF}";
		
		/// <summary>
		/// Retourne le nom de la dépendance, il doit être unique dans la liste d'extention externe.
		/// </summary>
		public abstract string DependencyName { get; }
		
		/// <summary>
		/// Vérifie que la dépendance externe est satisfaite ou non
		/// </summary>
		public abstract bool Check(DaldeVia.Deployment.Assistants.DreamWizard.DreamWizardEngine dreamWizardEngine);
		
		/// <summary>
		/// Deux boolean spécifient si la dépendance peut-être réparée ou non et si elle a pu être réparée ou non.
		/// Doit etre testé par l'appelant
		/// </summary>
		public virtual bool CanFix { get { return false; } }
		
		/// <summary>
		/// Deux boolean spécifient si la dépendance peut-être réparée ou non et si elle a pu être réparée ou non.
		/// Doit etre testé par l'appelant
		/// </summary>
		public virtual bool Fix(DaldeVia.Deployment.Assistants.DreamWizard.DreamWizardEngine dreamWizardEngine) { return false; }
	}
}
