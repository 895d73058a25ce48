/*
 * Progress page that runs a supplied delegate when it starts and keeps the user from going back or
 * forward. StartPage calls the base, pumps pending UI messages so the page can paint, and then
 * invokes the delegate synchronously on the calling thread. Cancel is offered only when
 * supportCancel is true. AcceptCancel pauses the embedded sequencer and thread, if set, while the
 * base class decides on the cancel. It resumes both in a finally block, so they restart whatever
 * the answer is and even if the base throws.
 */
using System;
using System.Threading;
using System.Windows.Forms;

using DaldeVia;
using DaldeVia.Deployment.Driver.Native;
using DaldeVia.Deployment.Helpers;
using DaldeVia.Deployment.Wizards;
using DaldeVia.Deployment.Wizards.Pages;
using DaldeVia.Deployment.Wizards.Workflow;
using System.Security.Permissions;
using DaldeVia.Deployment.Installers.DreamWorker;

namespace DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.StandardWizard
{
    /// <summary>
    /// Une page de progression pour l'assistant d'installation standard côté client
    /// </summary>
    public class StandardWizardProgressPage : InstallationProgressPage, ICancellationSupportHandler
    {
        /// <summary>
        /// DynamicInvoke is given an empty argument array, so the delegate must take no parameters,
        /// or the call throws TargetParameterCountException.
        /// </summary>
        private Delegate processMethod = null;
        private bool supportCancel = false;

        public virtual Delegate ProcessMethod { get { return processMethod; } protected set { processMethod = value; } }

        public virtual Boolean SupportCancel { get { return supportCancel; } set { supportCancel = value; } }
        /// <summary>
        /// Set from outside the page; while this is null, AcceptCancel has no thread to pause.
        /// </summary>
        private Thread embeddedThread;

        public virtual Thread EmbeddedThread
        {
            get => embeddedThread;
            set => embeddedThread = value;
        }
        private WorkflowSequencer embeddedSequencer;

        public virtual WorkflowSequencer EmbeddedSequencer
        {
            get => embeddedSequencer;
            set => embeddedSequencer = value;
        }

        public StandardWizardProgressPage(Delegate processMethod, Boolean supportCancel, String productName)
            :
            base(productName)
        {
            this.processMethod = processMethod;
            this.supportCancel = supportCancel;

            // The check runs after the fields are assigned; a null delegate is rejected here
            // instead of failing later in StartPage.
            ArgumentsHelper.CheckNullArg(processMethod, "processMethod");
        }


        #region ICancellationSupportHandler Members


        /// <summary>
        /// Pauses the sequencer first and the thread second, then resumes them in the reverse
        /// order, so nothing runs while the base class asks about the cancel.
        /// </summary>
        public override bool AcceptCancel()
        {
            // On arrête la sequence :
            try
            {
                if (EmbeddedSequencer != null)
                    EmbeddedSequencer.Suspend();
                if (EmbeddedThread != null)
                {
                    try
                    {
                        // Thread.Suspend throws ThreadStateException when the thread is not
                        // running; the empty catch lets the cancel question go ahead anyway.
                        EmbeddedThread.Suspend();
                    }
                    catch { }
                }
                return base.AcceptCancel();
            }
            finally 
            {
                if (EmbeddedThread != null)
                {
                    try 
                    {
                        // Resume throws when the thread is not suspended, for example when the
                        // earlier Suspend failed; that exception is swallowed for the same reason.
                        EmbeddedThread.Resume();
                    }
                    catch { }
                }
                if (EmbeddedSequencer != null)
                    EmbeddedSequencer.Resume();
            }
            
        }
        #endregion

        #region WizardPage Members

        public override bool CanNext
        {
            get
            {
                return false;
            }
        }

        public override bool CanBack
        {
            get
            {
                return false;
            }
        }

        public override bool CanCancel
        {
            get
            {
                // The page's cancel availability follows the constructor flag or any later change
                // made through SupportCancel.
                return supportCancel;
            }
        }

        public override bool StartPage()
        {
            if (!(base.StartPage()))
                return false;
            // Lets pending paint messages run before the delegate, which blocks the UI thread
            // until it returns.
            PlatformProvider_Loader.CurrentProvider.UIDoEvents(); // Pompe le plateform loader permet de réactiver l'affichage de la page en bidouillant le message pump de la boucle.
            // Runs synchronously, so StartPage returns true only after the work ends; an exception
            // from the delegate comes out wrapped in TargetInvocationException.
            ProcessMethod.DynamicInvoke(new object[] {});
            return true;
        }

        #endregion
    }
}
