/*
 * A themed wizard window that shows one page at a time inside WizardTargetPanel. DoWizard runs
 * GuiPagesSequencer starting from GoNext, and DoPage attaches a page's control, syncs the
 * Next/Back/Cancel buttons to the page's flags, and can pump UI events until the page reports
 * Finished. Button clicks and attempts to close the window are forwarded to CurrentPage as
 * AcceptNext, AcceptBack or AcceptCancel. The two flags inWizard and inWizardSequences block
 * re-entrant calls and stop the window from closing mid-page. The service passed to LoadLanguage
 * is kept so that pages shown later are localized with it.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

using System.Threading;
using DaldeVia.Deployment.Wizards.Workflow;
using DaldeVia.Deployment.Helpers;
using DaldeVia.Deployment.Driver.Native;
using DaldeVia.Windows.Themes.Forms;
using DaldeVia.Windows.Themes.Gui;
using System.ComponentModel;
using DaldeVia.Windows.Themes;
using System.Drawing;

namespace DaldeVia.Deployment.Wizards
{
    public partial class BaseWizardForm : SForm, IBaseWizardForm, IGlobalizableItem, IThreadedSupport
    {
        /// <summary>
        /// Set by DoPage and cleared only when DoPage waited for completion. The button handlers,
        /// FormClosing and LoadLanguage all act on this page.
        /// </summary>
        private IWizardPage currentPage = null;
        /// <summary>
        /// True while a DoPage call is running. A nested DoPage call throws, and FormClosing
        /// refuses to close the window.
        /// </summary>
        private bool inWizard = false;
        /// <summary>
        /// True for the duration of DoWizard; it guards against re-entry the same way inWizard does
        /// for DoPage.
        /// </summary>
        private bool inWizardSequences = false;
        protected bool cancelClicked = false;
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// The constructor overrides the designer's MaximizeBox = true. CreateHandle runs early so
        /// that the Invoke in BtnStateUpdate has a window handle even before the form is first
        /// shown.
        /// </summary>
        public BaseWizardForm()
        {
            InitializeComponent();
            this.TransparentReplacementColor = System.Drawing.Color.White;
            this.SetFormIcon();
            this.MaximizeBox = false;
            this.MinimizeBox = true;
            this.CanResize = false;
            this.CreateHandle();
        }
        IContainer components = null;
        public ThemedButton CancelBtn;
        public ThemedButton BackBtn;
        public ThemedButton NextBtn;
        /// <summary>
        /// Remembered by LoadLanguage so that DoPage can localize each page it shows.
        /// </summary>
        InstallerGlobalizationService lastSvc = null;
        public BackgroundFreePanel WizardTargetPanel;
        protected BackgroundFreePanel WizardMainPanel;
        protected Label WaterMark;
        protected Panel BottomSeparator;

        public virtual String NextBtnText
        {
            get
            {
                return this.NextBtn.Text;
            }
            set
            {
                this.NextBtn.Text = value;
            }
        }
        public virtual String BackBtnNext
        {
            get
            {
                return this.BackBtn.Text;
            }
            set
            {
                this.BackBtn.Text = value;
            }
        }
        public virtual String CancelBtnText
        {
            get
            {
                return this.CancelBtn.Text;
            }
            set
            {
                this.CancelBtn.Text = value;
            }
        }

        public virtual InstallerGlobalizationService LastSvc
        {
            get
            {
                return this.lastSvc;
            }
            protected set
            {
                this.lastSvc = value;
            }
        }

        /// <summary>
        /// Button captions come from the fixed keys Wizard_Next, Wizard_Back and Wizard_Cancel. A
        /// page already on screen is re-localized right away.
        /// </summary>
        public virtual void LoadLanguage(InstallerGlobalizationService g_svc)
        {
            this.LastSvc = g_svc;
            this.NextBtn.Text = g_svc.GetString("Wizard_Next");
            this.BackBtn.Text = g_svc.GetString("Wizard_Back");
            this.CancelBtn.Text = g_svc.GetString("Wizard_Cancel");
            if (this.CurrentPage != null)
                this.CurrentPage.LoadLanguage(this.LastSvc);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.Activate();
        }

        WorkflowSequencer guiPagesSequencer = new WorkflowSequencer("GuiSequencer", null);
        
        public virtual WorkflowSequencer GuiPagesSequencer { get { return this.guiPagesSequencer; } }

        public virtual Boolean InWizardSequences { get { return this.inWizardSequences; } }

        /// <summary>
        /// The flag is reset in finally, so a sequence that throws does not leave the form
        /// permanently locked against another DoWizard call.
        /// </summary>
        public virtual WizardPageResult DoWizard()
        {
            if (this.inWizardSequences)
                throw new InvalidOperationException("DoWizard a déjà été appellé mais ne s'est pas encore terminé");
            this.inWizardSequences = true;
            try
            {
                return this.GuiPagesSequencer.Execute(WizardPageResult.GoNext);                
            }
            finally
            {
                this.inWizardSequences = false;
            }
        }

        /// <summary>
        /// Returns defaultVal when the page is null, cannot be shown, has no control, or declines
        /// in PreExecutePage or StartPage. Returns page.PageResult after waiting, or None when not
        /// waiting. shown becomes true only once the control is displayed and the form is visible.
        /// </summary>
        public virtual WizardPageResult DoPage(WizardPageResult defaultVal, IWizardPage page, Boolean waitForCompletion, out Boolean shown)
        {
            shown = false;
            if (this.inWizard)
                throw new InvalidOperationException("Already inWizard");
            try
            {
                // This is assigned before the null check, so passing a null page clears
                // CurrentPage.
                this.currentPage = page;
                if (page != null)
                    page.SetParent(this);
                if ((page != null) && (this.LastSvc != null))
                    page.LoadLanguage(this.LastSvc);
                this.inWizard = true;
                if (page == null)
                    return defaultVal;
                Control ctrl = page.PageControl;
                // The check depends on defaultVal. For example, with defaultVal = Cancel only
                // CanShowForCancel counts, and if it is false the page is skipped and Cancel is
                // returned unchanged.
                if (
                        (((defaultVal != WizardPageResult.Cancel) && !page.CanShow) ||
                        ((defaultVal == WizardPageResult.Cancel) && !page.CanShowForCancel)
                        ) ||
                        (ctrl == null)
                    )
                    return defaultVal;

                // PreExecutePage receives defaultVal by ref, so any value it writes is the one
                // returned on every early exit that follows.
                if (!page.PreExecutePage(ref defaultVal))
                    return defaultVal;

                // The previous page's control is removed first, so only one page is ever hosted in
                // the panel.
                this.WizardTargetPanel.Controls.Clear();
                this.WizardTargetPanel.Controls.Add(ctrl);
                ctrl.Dock = DockStyle.Fill;
                ctrl.Show();

                BtnStateUpdate(page);

                if (!page.StartPage())
                    return defaultVal;

                if (!this.Visible)
                    this.Show();

                shown = true;

                if (waitForCompletion)
                {
                    // Loops on the calling thread, pumping UI events and sleeping 1 ms each pass.
                    // Button states are refreshed on every pass so that changes to the page's
                    // CanNext, CanBack or CanCancel show up while the page runs.
                    while (!page.Finished)
                    {
                        PlatformProvider_Loader.CurrentProvider.UIDoEvents();
                        Thread.Sleep(1);
                        BtnStateUpdate(page);
                    }
                    return page.PageResult;
                }
                // Without waiting, currentPage stays set (see finally), so the buttons keep
                // routing clicks to this page after DoPage returns.
                return WizardPageResult.None;
            }
            finally
            {
                this.inWizard = false;
                if (waitForCompletion)
                {
                    this.currentPage = null;
                }
            }
        }
        /// <summary>
        /// Invoke runs the update on the UI thread. The title-bar CloseBtn's visibility is tied to
        /// the Cancel button's enabled state, and each property is written only when it differs
        /// from the page's value.
        /// </summary>
        public virtual void BtnStateUpdate(IWizardPage page)
        {
            this.Invoke((MethodInvoker)delegate
            {
                if ((CancelBtn.Enabled != CloseBtn.Visible) || (CancelBtn.Enabled != page.CanCancel))
                    CancelBtn.Enabled = CloseBtn.Visible = page.CanCancel;
                if (NextBtn.Enabled != page.CanNext)
                    NextBtn.Enabled = page.CanNext;
                if (BackBtn.Enabled != page.CanBack)
                    BackBtn.Enabled = page.CanBack;
            });
        }
        public virtual IWizardPage CurrentPage { get { return currentPage; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BaseWizardForm));
            this.WizardMainPanel = new DaldeVia.Windows.Themes.Gui.BackgroundFreePanel();
            this.WizardTargetPanel = new DaldeVia.Windows.Themes.Gui.BackgroundFreePanel();
            this.BottomSeparator = new System.Windows.Forms.Panel();
            this.WaterMark = new System.Windows.Forms.Label();
            this.BackBtn = new DaldeVia.Windows.Themes.Gui.ThemedButton();
            this.NextBtn = new DaldeVia.Windows.Themes.Gui.ThemedButton();
            this.CancelBtn = new DaldeVia.Windows.Themes.Gui.ThemedButton();
            this.ClientPanel.SuspendLayout();
            this.TitleBar.SuspendLayout();
            this.LayoutMainPanel.SuspendLayout();
            this.ControlBoxPanel.SuspendLayout();
            this.ControlBoxDelimiter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.FormIconBox)).BeginInit();
            this.MainPanel.SuspendLayout();
            this.WizardMainPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // ClientPanel
            // 
            this.ClientPanel.AccessibleDescription = null;
            this.ClientPanel.AccessibleName = null;
            resources.ApplyResources(this.ClientPanel, "ClientPanel");
            this.ClientPanel.BackgroundImage = null;
            this.ClientPanel.Controls.Add(this.WizardMainPanel);
            this.ClientPanel.Font = null;
            // 
            // TitleBar
            // 
            this.TitleBar.AccessibleDescription = null;
            this.TitleBar.AccessibleName = null;
            resources.ApplyResources(this.TitleBar, "TitleBar");
            this.TitleBar.BackgroundImage = null;
            this.TitleBar.Font = null;
            // 
            // CaptionLabel
            // 
            this.CaptionLabel.AccessibleDescription = null;
            this.CaptionLabel.AccessibleName = null;
            resources.ApplyResources(this.CaptionLabel, "CaptionLabel");
            // 
            // CloseBtn
            // 
            this.CloseBtn.AccessibleDescription = null;
            this.CloseBtn.AccessibleName = null;
            resources.ApplyResources(this.CloseBtn, "CloseBtn");
            this.CloseBtn.BackgroundImage = null;
            this.CloseBtn.FlatAppearance.BorderSize = 0;
            this.CloseBtn.FlatAppearance.MouseDownBackColor = System.Drawing.Color.CornflowerBlue;
            this.CloseBtn.FlatAppearance.MouseOverBackColor = System.Drawing.Color.LightSteelBlue;
            this.CloseBtn.Font = null;
            // 
            // LayoutMainPanel
            // 
            this.LayoutMainPanel.AccessibleDescription = null;
            this.LayoutMainPanel.AccessibleName = null;
            resources.ApplyResources(this.LayoutMainPanel, "LayoutMainPanel");
            this.LayoutMainPanel.BackgroundImage = null;
            this.LayoutMainPanel.Font = null;
            // 
            // MinimizeBtn
            // 
            this.MinimizeBtn.AccessibleDescription = null;
            this.MinimizeBtn.AccessibleName = null;
            resources.ApplyResources(this.MinimizeBtn, "MinimizeBtn");
            this.MinimizeBtn.BackgroundImage = null;
            this.MinimizeBtn.FlatAppearance.BorderSize = 0;
            this.MinimizeBtn.FlatAppearance.MouseDownBackColor = System.Drawing.Color.CornflowerBlue;
            this.MinimizeBtn.FlatAppearance.MouseOverBackColor = System.Drawing.Color.LightSteelBlue;
            this.MinimizeBtn.Font = null;
            // 
            // MaximizeBtn
            // 
            this.MaximizeBtn.AccessibleDescription = null;
            this.MaximizeBtn.AccessibleName = null;
            resources.ApplyResources(this.MaximizeBtn, "MaximizeBtn");
            this.MaximizeBtn.BackgroundImage = null;
            this.MaximizeBtn.FlatAppearance.BorderSize = 0;
            this.MaximizeBtn.FlatAppearance.MouseDownBackColor = System.Drawing.Color.CornflowerBlue;
            this.MaximizeBtn.FlatAppearance.MouseOverBackColor = System.Drawing.Color.LightSteelBlue;
            this.MaximizeBtn.Font = null;
            // 
            // ControlBoxPanel
            // 
            this.ControlBoxPanel.AccessibleDescription = null;
            this.ControlBoxPanel.AccessibleName = null;
            resources.ApplyResources(this.ControlBoxPanel, "ControlBoxPanel");
            this.ControlBoxPanel.BackgroundImage = null;
            this.ControlBoxPanel.Font = null;
            // 
            // ControlBoxDelimiter
            // 
            this.ControlBoxDelimiter.AccessibleDescription = null;
            this.ControlBoxDelimiter.AccessibleName = null;
            resources.ApplyResources(this.ControlBoxDelimiter, "ControlBoxDelimiter");
            this.ControlBoxDelimiter.BackgroundImage = null;
            this.ControlBoxDelimiter.Font = null;
            // 
            // FormIconBox
            // 
            this.FormIconBox.AccessibleDescription = null;
            this.FormIconBox.AccessibleName = null;
            resources.ApplyResources(this.FormIconBox, "FormIconBox");
            this.FormIconBox.BackgroundImage = null;
            this.FormIconBox.Font = null;
            this.FormIconBox.ImageLocation = null;
            // 
            // MainPanel
            // 
            this.MainPanel.AccessibleDescription = null;
            this.MainPanel.AccessibleName = null;
            resources.ApplyResources(this.MainPanel, "MainPanel");
            this.MainPanel.BackgroundImage = null;
            this.MainPanel.Font = null;
            // 
            // WizardMainPanel
            // 
            this.WizardMainPanel.AccessibleDescription = null;
            this.WizardMainPanel.AccessibleName = null;
            resources.ApplyResources(this.WizardMainPanel, "WizardMainPanel");
            this.WizardMainPanel.BackColor = System.Drawing.Color.White;
            this.WizardMainPanel.BackgroundImage = null;
            this.WizardMainPanel.Cache = null;
            this.WizardMainPanel.Controls.Add(this.WizardTargetPanel);
            this.WizardMainPanel.Controls.Add(this.BottomSeparator);
            this.WizardMainPanel.Controls.Add(this.WaterMark);
            this.WizardMainPanel.Controls.Add(this.BackBtn);
            this.WizardMainPanel.Controls.Add(this.NextBtn);
            this.WizardMainPanel.Controls.Add(this.CancelBtn);
            this.WizardMainPanel.Font = null;
            this.WizardMainPanel.Name = "WizardMainPanel";
            this.WizardMainPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.WizardMainPanel_Paint);
            // 
            // WizardTargetPanel
            // 
            this.WizardTargetPanel.AccessibleDescription = null;
            this.WizardTargetPanel.AccessibleName = null;
            resources.ApplyResources(this.WizardTargetPanel, "WizardTargetPanel");
            this.WizardTargetPanel.BackColor = System.Drawing.Color.White;
            this.WizardTargetPanel.BackgroundImage = null;
            this.WizardTargetPanel.Cache = null;
            this.WizardTargetPanel.Font = null;
            this.WizardTargetPanel.Name = "WizardTargetPanel";
            this.WizardTargetPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.WizardTargetPanel_Paint);
            // 
            // BottomSeparator
            // 
            this.BottomSeparator.AccessibleDescription = null;
            this.BottomSeparator.AccessibleName = null;
            resources.ApplyResources(this.BottomSeparator, "BottomSeparator");
            this.BottomSeparator.BackColor = System.Drawing.Color.Transparent;
            this.BottomSeparator.BackgroundImage = null;
            this.BottomSeparator.Font = null;
            this.BottomSeparator.ForeColor = System.Drawing.SystemColors.ControlText;
            this.BottomSeparator.Name = "BottomSeparator";
            this.BottomSeparator.Paint += new System.Windows.Forms.PaintEventHandler(this.BottomSeparator_Paint);
            // 
            // WaterMark
            // 
            this.WaterMark.AccessibleDescription = null;
            this.WaterMark.AccessibleName = null;
            resources.ApplyResources(this.WaterMark, "WaterMark");
            this.WaterMark.BackColor = System.Drawing.Color.Transparent;
            this.WaterMark.ForeColor = System.Drawing.Color.DarkGray;
            this.WaterMark.Name = "WaterMark";
            // 
            // BackBtn
            // 
            this.BackBtn.AccessibleDescription = null;
            this.BackBtn.AccessibleName = null;
            resources.ApplyResources(this.BackBtn, "BackBtn");
            this.BackBtn.AutoSizeImage = true;
            this.BackBtn.BackgroundImage = null;
            this.BackBtn.Font = null;
            this.BackBtn.ForceThemeColors = true;
            this.BackBtn.Name = "BackBtn";
            this.BackBtn.OuterBorderColor = System.Drawing.Color.Black;
            this.BackBtn.Click += new System.EventHandler(this.BackBtn_Click);
            // 
            // NextBtn
            // 
            this.NextBtn.AccessibleDescription = null;
            this.NextBtn.AccessibleName = null;
            resources.ApplyResources(this.NextBtn, "NextBtn");
            this.NextBtn.AutoSizeImage = true;
            this.NextBtn.BackgroundImage = null;
            this.NextBtn.Font = null;
            this.NextBtn.ForceThemeColors = true;
            this.NextBtn.Name = "NextBtn";
            this.NextBtn.OuterBorderColor = System.Drawing.Color.Black;
            this.NextBtn.Click += new System.EventHandler(this.NextBtn_Click);
            // 
            // CancelBtn
            // 
            this.CancelBtn.AccessibleDescription = null;
            this.CancelBtn.AccessibleName = null;
            resources.ApplyResources(this.CancelBtn, "CancelBtn");
            this.CancelBtn.AutoSizeImage = true;
            this.CancelBtn.BackgroundImage = null;
            this.CancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelBtn.Font = null;
            this.CancelBtn.ForceThemeColors = true;
            this.CancelBtn.Name = "CancelBtn";
            this.CancelBtn.OuterBorderColor = System.Drawing.Color.Black;
            this.CancelBtn.Click += new System.EventHandler(this.CancelBtn_Click);
            // 
            // BaseWizardForm
            // 
            this.AcceptButton = this.NextBtn;
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = null;
            this.CancelButton = this.CancelBtn;
            this.Font = null;
            this.MaximizeBox = true;
            this.MinimizeBox = true;
            this.Name = "BaseWizardForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.BaseWizardForm_FormClosing);
            this.ClientPanel.ResumeLayout(false);
            this.TitleBar.ResumeLayout(false);
            this.LayoutMainPanel.ResumeLayout(false);
            this.ControlBoxPanel.ResumeLayout(false);
            this.ControlBoxDelimiter.ResumeLayout(false);
            this.ControlBoxDelimiter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.FormIconBox)).EndInit();
            this.MainPanel.ResumeLayout(false);
            this.WizardMainPanel.ResumeLayout(false);
            this.WizardMainPanel.PerformLayout();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Paint handlers that delegate all drawing of the panels and separator to
        /// CommonThemeManager.
        /// </summary>
        private void WizardMainPanel_Paint(object sender, PaintEventArgs e)
        {
            CommonThemeManager.DrawStdPane(sender, e);
            CommonThemeManager.DrawBoxControl(sender, e, true);
        }

        private void BottomSeparator_Paint(object sender, PaintEventArgs e)
        {
            // Draws a gradient from transparent to dark gray across the separator's full width and
            // height, with 0.2f passed as the gradient's parameter.
            CommonThemeManager.DrawMiddleGradient(e.Graphics, Color.Transparent, Color.DarkGray,
                                                0, 0, (sender as Panel).Width, (sender as Panel).Height,
                                                0.2f);
        }

        private void WizardTargetPanel_Paint(object sender, PaintEventArgs e)
        {
            CommonThemeManager.DrawStdPane(sender, e);
        }

        private void CancelBtn_Click(object sender, EventArgs e)
        {
            this.DoCancelClick();
        }
        /// <summary>
        /// This is virtual so that derived wizards can change what Cancel does. With no current
        /// page, the click does nothing.
        /// </summary>
        protected virtual void DoCancelClick()
        {
            if (this.CurrentPage != null)
                this.CurrentPage.AcceptCancel();
        }
        private void NextBtn_Click(object sender, EventArgs e)
        {
            this.DoNextClick();
        }
        protected virtual void DoNextClick()
        {
            if (this.CurrentPage != null)
                this.CurrentPage.AcceptNext();
        }
        private void BackBtn_Click(object sender, EventArgs e)
        {
            this.DoBackClick();
        }
        protected virtual void DoBackClick()
        {
            if (this.CurrentPage != null)
                this.CurrentPage.AcceptBack();
        }
        /// <summary>
        /// While a page or sequence is active, the close is refused and turned into a cancel
        /// request to the current page, so the page decides how the wizard ends.
        /// </summary>
        private void BaseWizardForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (this.inWizard || this.InWizardSequences)
            {                
                e.Cancel = true;
                if (this.CurrentPage != null)
                    this.CurrentPage.AcceptCancel();
            }
        }

        /// <summary>
        /// Asynchronous paging always throws. Callers should check DoPageAsyncSupported, which is
        /// false here.
        /// </summary>
        public virtual void DoPageAsync(WizardPageResult defaultVal, IWizardPage page, DoWizardAsyncReportMethod asyncResultCallBack, out Boolean shown)
        {
            throw new NotSupportedException("DoPageAsync");
        }

        public virtual Boolean DoPageAsyncSupported => false;

        public virtual System.Drawing.Color TransparentReplacementColor { get; set; }
        /// <summary>
        /// Explicit interface members forward straight to the underlying Form, exposing visibility
        /// and bounds through IBaseWizardForm.
        /// </summary>
        void IBaseWizardForm.Show() => base.Show();
        void IBaseWizardForm.Hide() => base.Hide();
        Int32 IBaseWizardForm.Left
        {
            get => base.Left;
            set => base.Left = value;
        }
        Int32 IBaseWizardForm.Top
        {
            get => base.Top;
            set => base.Top = value;
        }
        Int32 IBaseWizardForm.Width
        {
            get => base.Width;
            set => base.Width = value;
        }
        Int32 IBaseWizardForm.Height
        {
            get => base.Height;
            set => base.Height = value;
        }
        /// <summary>
        /// This forwards to Control.Invoke, which runs the delegate on the thread that owns the
        /// form's handle and returns its result.
        /// </summary>
        object IThreadedSupport.Invoke(Delegate a)
        {
            return base.Invoke(a);
        }
    }
}
