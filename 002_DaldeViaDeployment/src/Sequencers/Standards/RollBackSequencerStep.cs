/*
 * Runs the rollback of a component tree as a single sequencer step. The constructor loads a
 * rollback handler for every component in the tree into its Tag and sums their StepCount into
 * SequenceCount. OnBeginExecuteStep keeps the callback and runs each handler depth first. The
 * manager's before and after events become callback steps, offset by b_progress.
 */
using System;
using System.Text;

using DaldeVia.Data.Collections;
using DaldeVia.Data;

using DaldeVia.Deployment.Installers;

namespace DaldeVia.Deployment.Sequencers.Standards
{
    public class RollBackSequencerStep : BaseSequencerStep
    {
        private RollBackHandlersManager rollBackHandler = null;
        public virtual RollBackHandlersManager RollBackHandler
        {
            get { return rollBackHandler; }
        }

        private PackageComponentGuidContainer componentsToDelete = null;

        private string deletion_str = "";
        int stepCount = 0;
        int b_progress = 0;
        ISequencerCallBack current_callback = null;

        public RollBackSequencerStep(RollBackHandlersManager handler, PackageComponentGuidContainer componentsToDelete, PackageInstallerProvider package)
        {
            // Subscribes to the manager's events before the null checks. The event handlers use
            // current_callback, which is only set when execution begins.
            deletion_str = package.GlobalizationService.GetString("Deleting");
            rollBackHandler = handler;
            rollBackHandler.OnBeforeRollBackExecute += new DaldeVia.Deployment.Installers.Interfaces.RollBackExecuteEvent(rollBackHandler_OnBeforeRollBackExecute);
            rollBackHandler.OnAfterRollBackExecute += new DaldeVia.Deployment.Installers.Interfaces.RollBackExecuteEvent(rollBackHandler_OnAfterRollBackExecute);

            this.componentsToDelete = componentsToDelete;

            ArgumentsHelper.CheckNullArg(componentsToDelete, "componentsToDelete");
            ArgumentsHelper.CheckNullArg(handler, "handler");

            // Tags must be assigned before ReloadStepCount, which casts each Tag to
            // IRollBackHandler.
            AssignCompTags(componentsToDelete);
            ReloadStepCount();
        }

        void AssignCompTags(PackageComponentGuidContainer comp)
        {
            // Finds the component by guid in the package and stores its loaded rollback handler in
            // Tag for the later counting and execution passes.
            comp.Tag = RollBackHandler.LoadRollBackForComponent(RollBackHandler.InstallerProvider.Package.PackageComponents.FindComponent(comp.ComponentGuid));
            foreach (PackageComponentGuidContainer cc in comp.Childs)
                AssignCompTags(cc);
        }

        void ReloadStepCount()
        {
            stepCount = 0;
            b_progress = 0;
            stepCount = RetrieveCompStepSize(componentsToDelete);
        }

        int RetrieveCompStepSize(PackageComponentGuidContainer comp)
        {
            // Example: a root with StepCount 2 and two children with 3 and 1 gives 6.
            int count = ((DaldeVia.Deployment.Installers.Interfaces.IRollBackHandler)comp.Tag).StepCount;
            foreach (PackageComponentGuidContainer cc in comp.Childs)
                count += RetrieveCompStepSize(cc);

            return count;

        }

        /// <summary>
        /// Position is b_progress plus the event's progress, measured against the total computed in
        /// the constructor.
        /// </summary>
        void rollBackHandler_OnBeforeRollBackExecute(int progress, int max, IDataEntry key, bool success, ref bool cancel)
        {
            current_callback.OnEnterStep(deletion_str, "", b_progress + progress, stepCount);
        }

        void rollBackHandler_OnAfterRollBackExecute(int progress, int max, IDataEntry key, bool success, ref bool cancel)
        {
            current_callback.OnLeaveStep(b_progress + progress, stepCount);
        }

        protected override void OnBeginExecuteStep(ISequencerCallBack callBack, ref int index, int maxIndex)
        {
            current_callback = callBack;
            ExecuteRollBack(componentsToDelete, callBack);
        }

        void ExecuteRollBack(PackageComponentGuidContainer comp, ISequencerCallBack callBack)
        {
            ((DaldeVia.Deployment.Installers.Interfaces.IRollBackHandler)comp.Tag).ExecuteRollBack(callBack);

            foreach (PackageComponentGuidContainer cc in comp.Childs)
                ExecuteRollBack(cc, callBack);
        }

        protected override void OnFinishExecuteStep(ISequencerCallBack callBack, int orignal_index, ref int index, int maxIndex)
        {
            // Grows by one each time this step finishes, shifting the positions reported by later
            // runs.
            b_progress++;
        }

        public override int SequenceCount
        {
            get { return stepCount; }
        }
    }
}
