/*
 * Wraps one wizard page as a single workflow step, identified by the given page id. Execute hands
 * the page to the wizard and records whether it was actually shown.
 */
using System;
using DaldeVia.Deployment.Wizards.Workflow;
using DaldeVia.Deployment.Wizards.Pages;
using DaldeVia.Data;

namespace DaldeVia.Deployment.Wizards
{
    public class WorkflowBasicPageSequence : WorkflowSingleton
    {
        private IWizardPage page;
        private IBaseWizardForm wizard;
        private string pageId;

        public virtual IWizardPage Page
        {
            get { return page; }
        }

        public virtual IBaseWizardForm Wizard
        {
            get { return wizard; }
        }

        private bool shown = false;
        /// <summary>
        /// The page id is used as given for Id; only page and wizard are checked.
        /// </summary>
        public WorkflowBasicPageSequence(IBaseWizardForm wizard, IWizardPage page, string pageId)
        {
            this.page = page;
            this.wizard = wizard;
            this.pageId = pageId;
            ArgumentsHelper.CheckNullArg(page, "page");
            ArgumentsHelper.CheckNullArg(wizard, "wizard");
        }

        public override string Id
        {
            get
            {
                return pageId;
            }
        }

        public virtual bool Shown
        {
            get { return shown; }
        }

        public override WizardPageResult Execute(WizardPageResult lastWay)
        {
            // The true flag and the previous direction go to the wizard, which fills shown through
            // the out parameter; Shown stays false until Execute runs.
            return Wizard.DoPage(lastWay, Page, true, out shown);
        }
    }
}
