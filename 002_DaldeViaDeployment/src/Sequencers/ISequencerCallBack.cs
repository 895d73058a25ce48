/*
 * Receives progress and errors from a running sequence: steps report entering, leaving and moving
 * their index against a maximum. Cancelled tells the runner whether to stop.
 */
namespace DaldeVia.Deployment.Sequencers
{
    using System;

    public interface ISequencerCallBack
    {
        /// <summary>
        /// Returns the current position and its maximum through out parameters.
        /// </summary>
        void GetCurrentIndex(out int Index, out int MaxIndex);
        void OnEnterStep(string MessageCaption, string MessageDescription, int Index, int MaxIndex);
        void OnLeaveStep(int Index, int MaxIndex);
        void OnMoveIndex(int Index, int MaxIndex);
        void OnReportError(string MessageCaption, string MessageText, Exception ex);
        void OnReportWarning(string MessageCaption, string MessageText);

        bool Cancelled { get; }
    }
}
