/*
 * Base for sequencer steps that run as a tree and report progress through a shared index.
 * ExecuteStep announces the step at its starting index and runs the subclass begin hook. It then
 * runs each child, advancing the index by one before each, then runs the finish hook and leaves at
 * the starting index.
 */
using System;
using System.Collections.Generic;

namespace DaldeVia.Deployment.Sequencers
{
    public abstract class BaseSequencerStep : MarshalByRefObject , ISequencerStep
    {

        protected abstract void OnBeginExecuteStep(ISequencerCallBack callBack, ref int index , int maxIndex);

        protected abstract void OnFinishExecuteStep(ISequencerCallBack callBack , int orignal_index , ref int index ,int maxIndex);

        public virtual string MessageCaption
        {
            get { return messageCaption; }
        }

        public virtual string MessageDescription
        {
            get { return messageDescription; }
        }

        protected virtual List<ISequencerStep> ChildSteps
        {
            get { return childSteps; }
        }

        #region ISequencerStep Membres

        public virtual void ExecuteStep(ISequencerCallBack callBack, ref int index, int maxIndex)
        {
            int self_key = index;
            callBack.OnEnterStep(MessageCaption, MessageDescription, index, maxIndex);

            OnBeginExecuteStep(callBack, ref index, maxIndex);

            // ChildSteps.Count is read once, so children added during the loop are not run.
            // Example: at index 3 with two leaf children, the children run at 4 and 5 and the step
            // leaves at 3. Children of a child advance the same counter.
            for (int i = ChildSteps.Count, j = 0; j < i; j++)
            {
                index++;
                ChildSteps[j].ExecuteStep(callBack, ref index, maxIndex);
            }

            OnFinishExecuteStep(callBack, self_key, ref index, maxIndex);
            callBack.OnLeaveStep( self_key, maxIndex);
        }

        public abstract int SequenceCount
        {
            get;
        }

        #endregion

        protected string messageCaption = "";
        protected string messageDescription = "";

        private List<ISequencerStep> childSteps = new List<ISequencerStep>();
    }
}
