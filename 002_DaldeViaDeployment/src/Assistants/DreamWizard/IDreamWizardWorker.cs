using System;
using D = DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces;
using WorkerAction = DaldeVia.Deployment.Installers.DreamWorker.WorkerActionId;
using DaldeVia.Data.Collections;


namespace DaldeVia.Deployment.Assistants.DreamWizard
{
    /// <summary>
    /// Provides a simple wizard worker, which is separated from the workflow process the
    /// DreamWizardEngine object will execute, to get the worker GUI able to get communicated
    /// on various DreamWorker's actions
    /// </summary>
    public interface IDreamWizardWorker
    {
        bool IsInUpdateMode { get; }
        WorkerAction WorkerMode { get; }
        D::ICancellationSupportHandler CancellationHandler { get; set; }
        /// <summary>
        /// One overload takes an onErrorResumeNext flag. The other leaves that choice to the
        /// implementation.
        /// </summary>
        bool ExecuteWork(D::IDreamWizardInterfaceProvider optionnalParent);
        bool ExecuteWork(bool onErrorResumeNext, D::IDreamWizardInterfaceProvider optionnalParent);
        void RedefineWorkerMode(WorkerAction newMode);
        /// <summary>
        /// Takes an untyped Delegate, so its expected signature is not checked at compile time.
        /// </summary>
        void RedefineCustomMode(Delegate ScriptGenerator);
    }
}
