using System;
using System.Windows.Forms;
using System.Drawing;

namespace DaldeVia.Deployment.Wizards
{
    /// <summary>
    /// An interface for pages as the users interface for the wizard part, this relative to the <see cref="IBaseWizardForm"/> interface.
    /// Two modes of usage exists for wizards pages, when the application is running the pages are shelfed inside a control as the wizard form.
    /// In design mode, the pages are single-instantiated objected, that inherits from the <see cref="WizardPage"/> class.
    /// They are defintely inserted into the <see cref="IBaseWizardForm"/> with the <see cref="IBaseWizardForm.DoWizard"/> method. 
    /// </summary>
    public interface IWizardPage : Deployment.Helpers.IGlobalizableItem
    {
        /// <summary>
        /// Invokes when the user tries to cancel the page 
        /// </summary>
        new event AcceptPageResultEvent  OnAcceptCancel;
        /// <summary>
        /// Invokes when the user tries to go to the next page
        /// </summary>
        new event AcceptPageResultEvent OnAcceptNext;
        /// <summary>
        /// Invokes when the user tries to go to the last page
        /// </summary>
        new event AcceptPageResultEvent OnAcceptBack;

        // Result : "true" for close window, false to cancel!
        /// <summary>
        /// Event callback when the user tries to cancel the page. Returns true on success to say that the user cancelling was accepted.
        /// </summary>
        new bool AcceptCancel();

        // Result : "true" for fire up next page, false to navigate here ever!
        /// <summary>
        /// Event callback when the user tries to move to the next page. Returns true on success to say that the user cancelling was accepted.
        /// </summary>
        new bool AcceptNext();

        // Result : "true" for fire up prev page, false to navigate here ever!   
        /// <summary>
        /// Event callback when the user tries to move to the last page. Returns true on success to say that the user cancelling was accepted.
        /// </summary>
        new bool AcceptBack();

        /// <summary>
        /// Gets/Sets a boolean indicating that the page can be seen, why not by correcting a button
        /// </summary>
        bool CanShow { get;  }
        /// <summary>
        /// Gets/Sets a boolean indicating that the page can be left entierely
        /// </summary>
        bool CanCancel { get; }
        /// <summary>
        /// Gets/Sets a boolean indicating that the page can go to the next page
        /// </summary>
        bool CanNext { get; }
        /// <summary>
        /// Gets/Sets a boolean indicating that the page can go to the last page
        /// </summary>
        bool CanBack { get; }
        /// <summary>
        /// Gets/Sets a boolean indicating that the page can refuse giving back the user interface flow, for example when the user must wait or download files
        /// </summary>
        bool CanShowForCancel { get; }

        /// <summary>
        /// Gets the result of the page work that it exposes to the wizard host
        /// </summary>
        WizardPageResult PageResult { get; }

        /// <summary>
        /// Gets the user interface control, for insertion in the wizard host
        /// </summary>
        new Control PageControl { get; }
        /// <summary>
        /// Gets a boolean indicating that the page can be left, for example when datas are not ready to be set on
        /// </summary>
        bool Finished { get; }

        /// <summary>
        /// Intialize the page in memory for usage.
        /// </summary>
        bool StartPage();

        /// <summary>
        /// Gets the page id associated to this instance of the page class
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Set the host on whith the current page will be showned
        /// </summary>
        /// <param name="baseWizardForm">The host that have been defined</param>
        void SetParent(IBaseWizardForm baseWizardForm);

        /// <summary>
        /// Updates the user interface buttons depending on the current state of the control.
        /// </summary>
        void ActualizeButtonStates();
        /// <summary>
        /// Lauch the page execution, if the host asks for it. 
        /// This mechanism already prepare the page for execution, and the pages relies on
        /// any internal timers derived from the <see cref="WizardPage"/> class for actual execution.
        /// </summary>
        /// <param name="defaultVal">The result question answer that the host controls choose if they want to lead the execution without user interface support</param>
        bool PreExecutePage(ref WizardPageResult defaultVal);
        /// <summary>
        /// Event handler invoked before the beginning of transparency checking operations
        /// </summary>
        event EventHandler OnBeforeCheckUITransparency;
        /// <summary>
        /// Event handler invoked after the beginning of transparency checking operations
        /// </summary>
        event EventHandler OnAfterCheckUITransparency;

        /// <summary>
        /// Entry for checking user interface objects transparency
        /// </summary>
        /// <param name="transparentReplacementColor">The overriden parent control color to render visible transparent controls text areas</param>
        void CheckUI(Color transparentReplacementColor);
        /// <summary>
        /// Disable the default WM_ERASEBACKGROUND that windows send in painting overlays, topmost background rendering issues notes should be taken into account
        /// when using this option. It can help in case of some more geometrically complex members of the page rendering surface
        /// </summary>
        bool DisableBackgroundPaintOverride { get; set; }

        /// <summary>
        /// ISupportInvokeRequest.Invoke[Required] wrapper method
        /// </summary>
        /// <param name="method">The method handler</param>
        /// <returns>The result of whatever method handler algorithms</returns>
        new object Invoke(Delegate method);
    }
}
