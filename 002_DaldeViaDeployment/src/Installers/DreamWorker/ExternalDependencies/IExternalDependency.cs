using System;
using DaldeVia.Deployment.Assistants.DreamWizard;
using DaldeVia.Deployment.Installers.DreamWorker.ExternalDependencies;

namespace DaldeVia.Deployment.Installers.DreamWorker.ExternalDependencies
{
    /// <summary>
    /// Defines an installation external dependency
    /// </summary>
    public interface IExternalDependency
    {
        /// <summary>
        /// The dependency name
        /// </summary>
        String DependencyName { get; }

        /// <summary>
        /// Whether the dependency can be automatically fixed
        /// </summary>
        bool CanFix { get; }

        /// <summary>
        /// Checks whether the dependency is missing
        /// </summary>
        /// <returns>True if the dependency is missing; else false</returns>
        bool Check(DreamWizardEngine dreamWizardEngine);

        /// <summary>
        /// Obtains available solutions to a missing dependency
        /// </summary>
        bool Fix(DreamWizardEngine dreamWizardEngine);

    }
}
