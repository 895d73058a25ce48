namespace DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.Bases
{
    partial class BasicDependencyCheckDialog
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BasicDependencyCheckDialog));
            this.infiniteProgress = new DaldeVia.Windows.Themes.Gui.ThemedProgressBar();
            this.checkingTitle = new System.Windows.Forms.Label();
            this.checkingCurrent = new System.Windows.Forms.Label();
            this.ClientPanel.SuspendLayout();
            this.TitleBar.SuspendLayout();
            this.LayoutMainPanel.SuspendLayout();
            this.ControlBoxPanel.SuspendLayout();
            this.ControlBoxDelimiter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.FormIconBox)).BeginInit();
            this.MainPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // ClientPanel
            // 
            this.ClientPanel.Controls.Add(this.checkingCurrent);
            this.ClientPanel.Controls.Add(this.checkingTitle);
            this.ClientPanel.Controls.Add(this.infiniteProgress);
            this.ClientPanel.Size = new System.Drawing.Size(394, 88);
            // 
            // TitleBar
            // 
            this.TitleBar.Size = new System.Drawing.Size(394, 20);
            // 
            // CaptionLabel
            // 
            this.CaptionLabel.Size = new System.Drawing.Size(394, 20);
            this.CaptionLabel.Text = "DaldeVia";
            // 
            // CloseBtn
            // 
            this.CloseBtn.FlatAppearance.BorderSize = 0;
            this.CloseBtn.FlatAppearance.MouseDownBackColor = System.Drawing.Color.CornflowerBlue;
            this.CloseBtn.FlatAppearance.MouseOverBackColor = System.Drawing.Color.LightSteelBlue;
            // 
            // LayoutMainPanel
            // 
            this.LayoutMainPanel.Size = new System.Drawing.Size(394, 89);
            // 
            // MinimizeBtn
            // 
            this.MinimizeBtn.FlatAppearance.BorderSize = 0;
            this.MinimizeBtn.FlatAppearance.MouseDownBackColor = System.Drawing.Color.CornflowerBlue;
            // 
            // MaximizeBtn
            // 
            this.MaximizeBtn.FlatAppearance.BorderSize = 0;
            this.MaximizeBtn.FlatAppearance.MouseDownBackColor = System.Drawing.Color.CornflowerBlue;
            this.MaximizeBtn.FlatAppearance.MouseOverBackColor = System.Drawing.Color.LightSteelBlue;
            // 
            // ControlBoxDelimiter
            // 
            this.ControlBoxDelimiter.Location = new System.Drawing.Point(288, 0);
            // 
            // MainPanel
            // 
            this.MainPanel.Size = new System.Drawing.Size(398, 113);
            // 
            // infiniteProgress
            // 
            this.infiniteProgress.AnimationSideWidth = 150F;
            this.infiniteProgress.Cache = null;
            this.infiniteProgress.CustomPaint = false;
            this.infiniteProgress.EnableNormalAnimation = false;
            this.infiniteProgress.ForeColor = System.Drawing.Color.Silver;
            this.infiniteProgress.GradientBottom = System.Drawing.Color.Silver;
            this.infiniteProgress.GradientTop = System.Drawing.Color.White;
            this.infiniteProgress.Location = new System.Drawing.Point(10, 68);
            this.infiniteProgress.Name = "infiniteProgress";
            this.infiniteProgress.ShowBorders = true;
            this.infiniteProgress.SideAnimationColor = System.Drawing.Color.LightGray;
            this.infiniteProgress.Size = new System.Drawing.Size(374, 4);
            this.infiniteProgress.TabIndex = 0;
            this.infiniteProgress.Value = -1;
            // 
            // checkingTitle
            // 
            this.checkingTitle.AutoSize = true;
            this.checkingTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.checkingTitle.ForeColor = System.Drawing.Color.White;
            this.checkingTitle.Location = new System.Drawing.Point(7, 20);
            this.checkingTitle.Name = "checkingTitle";
            this.checkingTitle.Size = new System.Drawing.Size(162, 13);
            this.checkingTitle.TabIndex = 1;
            this.checkingTitle.Text = "I'm checking dependencies";
            // 
            // checkingCurrent
            // 
            this.checkingCurrent.ForeColor = System.Drawing.Color.Silver;
            this.checkingCurrent.Location = new System.Drawing.Point(19, 43);
            this.checkingCurrent.Name = "checkingCurrent";
            this.checkingCurrent.Size = new System.Drawing.Size(348, 23);
            this.checkingCurrent.TabIndex = 2;
            this.checkingCurrent.Text = "Actual depend";
            // 
            // BasicDependencyCheckDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(398, 113);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = true;
            this.MinimizeBox = true;
            this.Name = "BasicDependencyCheckDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DaldeVia";
            this.ClientPanel.ResumeLayout(false);
            this.ClientPanel.PerformLayout();
            this.TitleBar.ResumeLayout(false);
            this.LayoutMainPanel.ResumeLayout(false);
            this.ControlBoxPanel.ResumeLayout(false);
            this.ControlBoxDelimiter.ResumeLayout(false);
            this.ControlBoxDelimiter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.FormIconBox)).EndInit();
            this.MainPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        private DaldeVia.Windows.Themes.Gui.ThemedProgressBar infiniteProgress;
        public System.Windows.Forms.Label checkingTitle;
        public System.Windows.Forms.Label checkingCurrent;
    }
}
