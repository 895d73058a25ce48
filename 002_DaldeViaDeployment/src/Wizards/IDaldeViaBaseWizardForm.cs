using System;
using System.Drawing;

namespace DaldeVia.Deployment.Wizards
{
    /// <summary>
    /// An interface for forms as users interfaces for wizards, generic components that can be reused in every projects, by allowing user paging between pages
    /// </summary>
    /// <remarks>
    /// With these interfaces, I want to define some generic "wizard components" that can generaly be usefull in any projects.
    /// They are generaly pages with some classical and typical components for wizards like a listbox for steps texts or images
    /// a bannered images at a specified location for steps, a tutorial befor the page so the user knows what he must do befor processing to one step, and processing
    /// button animations when executing a step, allowing the user to see any change, as some users said, to see that the program is'nt just stopped, but
    /// it actualy doing something.
    /// </remarks>
    public interface IBaseWizardForm : Deployment.Helpers.IGlobalizableItem, IThreadedSupport
    {
        /// <summary>
        /// Refreshes the next, back and cancel buttons from the page's CanNext, CanBack and
        /// CanCancel values.
        /// </summary>
        void BtnStateUpdate(IWizardPage page);
        IWizardPage CurrentPage { get; }
        /// <summary>
        /// When waitForCompletion is false the page can still be running on return; shown reports
        /// whether the page was displayed, and defaultVal is what a page with no UI returns.
        /// </summary>
        WizardPageResult DoPage(WizardPageResult defaultVal, IWizardPage page, bool waitForCompletion, out bool shown);
        /// <summary>
        /// Runs the whole page sequence and returns the final result.
        /// </summary>
        WizardPageResult DoWizard();

        /// <summary>
        /// The sequencer that drives the GUI pages in order.
        /// </summary>
        Workflow.WorkflowSequencer GuiPagesSequencer { get; }

        /// <summary>
        /// True while DoWizard is running the page sequence.
        /// </summary>
        bool InWizardSequences { get; }

        void Show();
        void Hide();

        string Text { get; set;}

        int Left { get; set;}
        int Top{get;set;}

        int Width { get; set; }
        int Height { get; set; }

        string NextBtnText { get; set; }
        /// <summary>
        /// Holds the back button text despite the name.
        /// </summary>
        string BackBtnNext { get; set; }
        string CancelBtnText { get; set;}

        /// <summary>
        /// Color used in place of transparent areas so text in transparent controls stays visible;
        /// passed to each page's CheckUI.
        /// </summary>
        Color TransparentReplacementColor { get; set; }
    }//end of IBaseWizardForm class

    /// <summary>
    /// Proceed the caller on harness sharing between user interface and the wizard workflow
    /// </summary>
    public interface IThreadedSupport
    {
        /// <summary>
        /// Does the user interface need to access interface fields through another class ? (i.e by a thread)
        /// </summary>
        bool InvokeRequired { get; }

        /// <summary>
        /// Invokes the method that must access the gui by marshaling the call
        /// </summary>
        /// <param name="method">The delegate to call</param>
        /// <returns>The result given by the delegate reported to the caller</returns>
        object Invoke(Delegate method);
    }//end of IThreadedSupport class
}
