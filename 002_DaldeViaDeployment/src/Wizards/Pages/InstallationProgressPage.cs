/*
 * Progress display for an installation wizard: a global bar, a caption and description label pair,
 * a secondary bar and a free text label. Every setter checks InvokeRequired and, from another
 * thread, queues itself again on the UI thread with BeginInvoke and returns at once. Every getter
 * uses the blocking Invoke instead, so it can hand the current values back through its out
 * parameters. The secondary bar's visibility follows AutoHideSub and its Maximum, and is
 * re-evaluated whenever the bar reports a value or maximum change. StartPage raises OnPageStart
 * before the base page logic runs, and EndPageWith stores a result and marks the page finished.
 */
namespace DaldeVia.Deployment.Wizards.Pages
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Data;
    using System.Text;
    using System.Windows.Forms;

    using DaldeVia.Data;

    using DaldeVia.Deployment.Wizards.Workflow;
    using DaldeVia.Windows.Themes.Gui;
    using DaldeVia.IO.Utils;
    using DaldeVia.Deployment.Helpers;

    /// <summary>
    /// Représente une page progression de l'installation.
    /// </summary>
    public class InstallationProgressPage : BaseWizardPage, IBaseWizardProgressPage
    {
        /// <summary>
        /// Barre de défilement global
        /// </summary>
        public ThemedProgressBar Progress_Bar;
        /// <summary>
        /// Label supérieur
        /// </summary>
        public Label Progress_Lb1;
        /// <summary>
        /// Label inférieur
        /// </summary>
        public PathElipsisLabel Progress_Lb2;

        /// <summary>
        /// Barre de défilement locale
        /// </summary>
        public ThemedProgressBar SubProgress_Bar;
        /// <summary>
        /// Texte local
        /// </summary>
        public System.Windows.Forms.Label SubTextLabel;
        /// <summary>
        /// Backing delegate for OnPageStart; it is only invoked from StartPage.
        /// </summary>
        private EventHandler pageStartHandler;
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// This method is required for Windows Forms designer support.
        /// Do not change the method contents inside the source code editor. The Windows Form designer might
        /// not be able to load this method if it was changed manually.
        /// </summary>
        private void InitializeComponent()
        {
            this.Progress_Bar = new DaldeVia.Windows.Themes.Gui.ThemedProgressBar();
            this.Progress_Lb1 = new System.Windows.Forms.Label();
            this.Progress_Lb2 = new DaldeVia.Windows.Themes.Gui.PathElipsisLabel();
            this.SubProgress_Bar = new DaldeVia.Windows.Themes.Gui.ThemedProgressBar();
            this.SubTextLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // Progress_Bar
            // 
            this.Progress_Bar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.Progress_Bar.AnimationSideWidth = 100F;
            this.Progress_Bar.AnimationSpeedFactor = 1F;
            this.Progress_Bar.Cache = null;
            this.Progress_Bar.CustomPaint = false;
            this.Progress_Bar.EnableNormalAnimation = true;
            this.Progress_Bar.GradientBottom = System.Drawing.Color.Black;
            this.Progress_Bar.GradientTop = System.Drawing.Color.Silver;
            this.Progress_Bar.Location = new System.Drawing.Point(3, 141);
            this.Progress_Bar.Maximum = 10;
            this.Progress_Bar.Name = "Progress_Bar";
            this.Progress_Bar.ShowBorders = true;
            this.Progress_Bar.SideAnimationColor = System.Drawing.Color.White;
            this.Progress_Bar.Size = new System.Drawing.Size(482, 10);
            this.Progress_Bar.TabIndex = 0;
            this.Progress_Bar.Value = 6;
            // 
            // Progress_Lb1
            // 
            this.Progress_Lb1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.Progress_Lb1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Progress_Lb1.Location = new System.Drawing.Point(3, 89);
            this.Progress_Lb1.Name = "Progress_Lb1";
            this.Progress_Lb1.Size = new System.Drawing.Size(482, 23);
            this.Progress_Lb1.TabIndex = 1;
            this.Progress_Lb1.Text = "Configuration en cours ....";
            // 
            // Progress_Lb2
            // 
            this.Progress_Lb2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.Progress_Lb2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Progress_Lb2.Location = new System.Drawing.Point(3, 115);
            this.Progress_Lb2.Name = "Progress_Lb2";
            this.Progress_Lb2.Size = new System.Drawing.Size(482, 23);
            this.Progress_Lb2.TabIndex = 2;
            this.Progress_Lb2.Text = "...";
            // 
            // SubProgress_Bar
            // 
            this.SubProgress_Bar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SubProgress_Bar.AnimationSideWidth = 40F;
            this.SubProgress_Bar.AnimationSpeedFactor = 1F;
            this.SubProgress_Bar.Cache = null;
            this.SubProgress_Bar.CustomPaint = false;
            this.SubProgress_Bar.EnableNormalAnimation = false;
            this.SubProgress_Bar.GradientBottom = System.Drawing.Color.Black;
            this.SubProgress_Bar.GradientTop = System.Drawing.Color.Silver;
            this.SubProgress_Bar.Location = new System.Drawing.Point(3, 152);
            this.SubProgress_Bar.Maximum = 10;
            this.SubProgress_Bar.Name = "SubProgress_Bar";
            this.SubProgress_Bar.ShowBorders = true;
            this.SubProgress_Bar.SideAnimationColor = System.Drawing.Color.Black;
            this.SubProgress_Bar.Size = new System.Drawing.Size(482, 5);
            this.SubProgress_Bar.TabIndex = 3;
            this.SubProgress_Bar.OnMaximumChanged += new System.EventHandler(this.SubProgress_Bar_OnMaximumChanged);
            this.SubProgress_Bar.OnValueChanged += new System.EventHandler(this.SubProgress_Bar_OnValueChanged);
            // 
            // SubTextLabel
            // 
            this.SubTextLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SubTextLabel.AutoEllipsis = true;
            this.SubTextLabel.Location = new System.Drawing.Point(3, 160);
            this.SubTextLabel.Name = "SubTextLabel";
            this.SubTextLabel.Size = new System.Drawing.Size(482, 66);
            this.SubTextLabel.TabIndex = 4;
            // 
            // InstallationProgressPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.SubTextLabel);
            this.Controls.Add(this.SubProgress_Bar);
            this.Controls.Add(this.Progress_Lb2);
            this.Controls.Add(this.Progress_Lb1);
            this.Controls.Add(this.Progress_Bar);
            this.Name = "InstallationProgressPage";
            this.ResumeLayout(false);

        }
        /// <summary>
        /// Définis le début de la page
        /// </summary>
        public event EventHandler OnPageStart
        {
            // Synchronized on an instance accessor locks on this page, so concurrent add and
            // remove calls cannot lose a subscriber.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                pageStartHandler += value;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                pageStartHandler -= value;
            }
        }

        /// <summary>
        /// Construit un formulaire Windows à typage fort utilisant les settings créés.
        /// </summary>
        public InstallationProgressPage()
            : this("")
        {
        }
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// With the default of true, the secondary bar stays hidden while its Maximum is 0.
        /// </summary>
        private bool autoHideSub = true;

        /// <summary>
        /// Construit un formulaire Windows à typage fort utilisant les settings créés.
        /// </summary>
        /// <param name="productName">Nom du produit en cours d'installation.</param>
        public InstallationProgressPage(string productName)
            : base(productName)
        {
            // Must run first, since every control used below is created there.
            InitializeComponent();

            SubProgress_Bar.Visible = false;
            // The chained assignment sets Value to 0, then Maximum to 0. The bar therefore starts
            // empty and hidden until a caller passes a positive maximum.
            SubProgress_Bar.Maximum = SubProgress_Bar.Value = 0;

            // These override the designer's colours and animation widths for both bars (White and
            // 100 for the global bar, 40 for the secondary bar).
            SubProgress_Bar.SideAnimationColor = Progress_Bar.SideAnimationColor = Color.Black;
            SubProgress_Bar.AnimationSideWidth = Progress_Bar.AnimationSideWidth = 150;
        }

        /// <summary>
        /// Shared by both bar setters. Off the UI thread, the call is queued and the caller does
        /// not wait, so a getter called right after may still read the old values. The value is
        /// assigned before the maximum; for SubProgress_Bar each assignment triggers the visibility
        /// handlers.
        /// </summary>
        private void SetProgressBar(ThemedProgressBar bar, int max, int pos)
        {
            if (bar.InvokeRequired)
                bar.BeginInvoke(new MethodInvoker(() =>
                    {
                        SetProgressBar(bar, max, pos);
                    }));
            else
            {
                bar.Value = pos;
                bar.Maximum = max;
            }
        }

        public virtual void SetGlobalProgress(int max, int pos)
        {
            SetProgressBar(this.Progress_Bar, max, pos);
        }

        /// <summary>
        /// Passing a maximum of 0 hides the secondary bar when AutoHideSub is on.
        /// </summary>
        public virtual void SetSubProgress(int max, int pos)
        {
            SetProgressBar(SubProgress_Bar, max, pos);
        }

        public virtual void SetProgressText(string caption, string description)
        {
            // The check is made on the page itself, which shares its thread with both labels.
            if (InvokeRequired)
                this.BeginInvoke(new MethodInvoker(() =>
                    {
                        SetProgressText(caption, description);
                    }));
            else
            {
                Progress_Lb1.Text = caption;
                Progress_Lb2.Text = description;
            }
        }
        public virtual void SetSubText(string text)
        {
            // Unlike SetProgressText, the thread check and the queueing go through the label
            // itself.
            if (SubTextLabel.InvokeRequired)
                this.SubTextLabel.BeginInvoke(new MethodInvoker(() =>
                    {
                        SetSubText(text);
                    }));
            else
            {
                SubTextLabel.Text = text;
            }
        }

        /// <summary>
        /// Obtient ou définis l'option de masquage automatique de la barre de l'installation locale.
        /// </summary>
        public virtual bool AutoHideSub
        {
            get
            {
                return autoHideSub;
            }
            set
            {
                autoHideSub = value;
                // Applies the new setting at once instead of waiting for the next bar change.
                ActualizeSubVisible();
            }
        }
        private void ActualizeSubVisible()
        {
            if (AutoHideSub)
            {
                // Example: SetSubProgress(0, 0) hides the bar, and SetSubProgress(4, 1) shows it
                // again.
                this.SubProgress_Bar.Visible = SubProgress_Bar.Maximum > 0;
            }
            else
            {
                this.SubProgress_Bar.Visible = true;
            }
        }
        private void SubProgress_Bar_OnValueChanged(object sender, EventArgs e)
        {
            this.ActualizeSubVisible();
        }

        private void SubProgress_Bar_OnMaximumChanged(object sender, EventArgs e)
        {
            this.ActualizeSubVisible();
        }

        public override void LoadLanguage(InstallerGlobalizationService g_svc)
        {
            base.LoadLanguage(g_svc);
            // Replaces the designer caption with the localized default title after the base page
            // has loaded its strings.
            Progress_Lb1.Text = g_svc.GetString("Progress_DefaultTitle");
        }

        public override bool StartPage()
        {
            // Subscribers run before the base StartPage logic, so they can prepare the work the
            // page will report.
            if (pageStartHandler != null)
                pageStartHandler(this, EventArgs.Empty);

            return base.StartPage();
        }

        /// <summary>
        /// <see cref="BaseWizardPage.Finished"/>, posé par les pages de progression qui finissent d'elles-mêmes.
        /// </summary>
        protected virtual bool ProtectedFinished { get { return Finished; } set { Finished = value; } }

        public virtual void EndPageWith(WizardPageResult result)
        {
            // The result is stored before Finished is set, so code that sees the page finished
            // also finds its result.
            PageResult = result;
            Finished = true;
        }


        public virtual void GetGlobalProgress(out int max, out int pos)
        {
            if (this.InvokeRequired)
            {
                int max_ = 0;
                int pos_ = 0;
                // Invoke blocks until the UI thread has run the delegate. The max_ and pos_ locals
                // are needed because C# does not allow out parameters to be used inside a lambda.
                // On the UI thread, the nested call takes the else branch.
                this.Invoke(new MethodInvoker(() =>
                    {
                        this.GetGlobalProgress(out max_, out pos_);
                    }));
                max = max_;
                pos = pos_;
            }
            else
            {
                max = this.Progress_Bar.Maximum;
                pos = this.Progress_Bar.Value;
            }
        }

        public virtual void GetSubProgress(out int max, out int pos)
        {
            if (this.InvokeRequired)
            {
                int max_ = 0;
                int pos_ = 0;
                // Same blocking pattern as GetGlobalProgress, applied to the secondary bar.
                this.Invoke(new MethodInvoker(() =>
                    {
                        this.GetSubProgress(out max_, out pos_);
                    }));
                max = max_;
                pos = pos_;
            }
            else
            {
                max = this.SubProgress_Bar.Maximum;
                pos = this.SubProgress_Bar.Value;
            }
        }

        public virtual void GetProgressText(out string caption, out string description)
        {
            if (this.InvokeRequired)
            {
                // The empty-string defaults only satisfy definite assignment; Invoke overwrites
                // them before they are copied out.
                string caption_ = "";
                string description_ = "";
                this.Invoke(new MethodInvoker(() =>
                    {
                        this.GetProgressText(out caption_, out description_);
                    }));
                caption = caption_;
                description = description_;
            }
            else
            {
                caption = this.Progress_Lb1.Text;
                description = this.Progress_Lb2.Text;
            }
        }
    }
}
