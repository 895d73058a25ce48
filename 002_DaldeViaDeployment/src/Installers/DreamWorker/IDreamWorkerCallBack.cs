/*
 * Receives worker reports at three levels, each with a title and text: failures carry an
 * exception, warnings an optional one, and messages none.
 */
using System;
using DaldeVia.Deployment.Wizards.Workflow;

namespace DaldeVia.Deployment.Installers.DreamWorker
{
    /// <summary>
    /// Specifies a standard interface for reporting message
    /// </summary>
    public interface IDreamWorkerCallBack
    {
        void OnReportWorkerFailure(string title, string message, Exception ex);
        void OnReportWorkerWarning(string title, string message, Exception optionnalException);
        void OnReportWorkerMessage(string title, string message);
    }
}
