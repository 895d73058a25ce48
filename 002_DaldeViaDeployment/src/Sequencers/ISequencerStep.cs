/*
 * One executable step with display text; ExecuteStep receives the caller's index by reference and
 * may advance it.
 */
namespace DaldeVia.Deployment.Sequencers
{
    public interface ISequencerStep
    {
        void ExecuteStep(ISequencerCallBack callBack, ref int index, int maxIndex);

        string MessageCaption { get; }

        string MessageDescription { get; }

        int SequenceCount { get; }
    }
}
