/*
 * Gives a do-nothing base for the mini wizard plugin interface, so a plugin overrides only the
 * hooks it needs and inherits provider storage.
 */
using System;
using DaldeVia.Deployment.Installers;
using DaldeVia.Deployment.Installers.DreamWorker;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;

namespace DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.MiniWizard
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets callers in another application domain use the instance
    /// by reference instead of a copy.
    /// </summary>
    public class BaseMiniWizardProvider_Plugin : MarshalByRefObject, IMiniWizardProvider_Plugin
    {
        /// <summary>
        /// Null until Load runs; the protected setter limits other writes to subclasses.
        /// </summary>
        public virtual MiniWizardProvider Provider { get; protected set; }
        public virtual void Load(MiniWizardProvider miniWizardProvider)
        {
            Provider = miniWizardProvider;
        }

        /// <summary>
        /// Every worker hook is empty here, so one left unoverridden does nothing.
        /// </summary>
        public virtual void WizardWorkerExecute_Begin(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker)
        {

        }
        public virtual void WizardWorkerExecute_End(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker)
        {
        }
        public virtual void BaseWizardWorkerExecute_ThreadBegin(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker)
        {
        }
        public virtual void BaseWizardWorkerExecute_ThreadEnd(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker)
        {
        }
        public BaseMiniWizardProvider_Plugin()
        {
        }



    }
}
