using System;
using System.Windows.Forms;

namespace DaldeVia.Deployment.Wizards.Pages
{
    /// <summary>
    /// An interface for progress processing user interface pages. The interface extends the <see cref="IWizardPage"/> interface by methods to keep a track
    /// of progress. Actualy progressing with a method is generaly given by the inheriting class <see cref="Workflow.WorkflowSequencer"/> 
    /// that supply the ProgressPage Method.
    /// </summary>
    /// <seealso cref="IBaseWizardForm"/>
    /// <seealso cref="IWizardPage"/>
    /// <seealso cref="Workflow.WorkflowSequencer.ProgressPage"/>
    /// <remarks>
    /// The automatic result of the process action done by the method is also to set it in the same manner as the <see cref="IWizardPage.PageResult"/> does
    /// in the interface itself.
    /// </remarks>
    public interface IBaseWizardProgressPage : IWizardPage
    {
        /// <summary>
        /// Invokes immediately before the beginning of the workflow, prepare the control for to correct something before the action begining, that is not the
        /// best place to handle this job. If you use only this page and not the others, the best place for progress handling should be associated with properties like form activation or control factory instantiation.
        /// </summary>
        event EventHandler OnPageStart;
        /// <summary>
        /// Makes the global progress bar to become selected at the explicitely selected position. Usefull for the workflow steps, not for the user that has already done his job.
        /// Must correspond with the count of step internal datas that the workflow contains in the highest case level.
        /// </summary>
        void SetGlobalProgress(int max, int pos);
        /// <summary>
        /// Makes the small progress bar (if it exist) to become selected at the explicitely selected position. Usefull for the inter-message time workflow step.
        /// </summary>
        void SetSubProgress(int max, int pos);
        /// <summary>
        /// Retuns the current state of the global progress bar.
        /// </summary>
        void GetGlobalProgress(out int max, out int pos);
        /// <summary>
        /// Retuns the current state of the small progress bar, underlying the global procress bar. It is this one that will be the monitor of sub-progress in child caller (for example a workflow step of the file copying list of a component) 
        /// </summary>
        void GetSubProgress(out int max, out int pos);
        /// <summary>
        /// Sets a texte above the the global user bar, to describe the current element under execution.
        /// </summary>
        void SetSubText(string text);
        /// <summary>
        /// Force hiding of the small progress bar. 
        /// </summary>
        bool AutoHideSub { get; set; }

        /// <summary>
        /// Sets the caption and the description of what is being executed by the user progress. If not specified, the user progress is hidden and not located
        /// on the user interfacce.
        /// </summary>
        void SetProgressText(string caption, string description);

        /// <summary>
        /// Gets the current user progress information, giving back the caption and the description of what is being executed in the progress.
        /// </summary>
        void GetProgressText(out string caption, out string description);

        /// <summary>
        /// Method to force ending of the current page with the sepcified result. Use it to force ending of the current wizard steps, for example when an error occurs.
        /// Do not force ending with Error Resulkt, use an Exception instead.
        /// </summary>
        void EndPageWith(WizardPageResult result);
    }
}
