namespace DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.MiniWizard
{
    partial class MiniWizardGui
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.MiniWizard.MiniWizardGui));
            this.logoPicture = new System.Windows.Forms.PictureBox();
            this.MainLb = new System.Windows.Forms.Label();
            this.progressBar = new DaldeVia.Windows.Themes.Gui.ThemedProgressBar();
            this.panel1 = new System.Windows.Forms.Panel();
            this.progressLb = new DaldeVia.Windows.Themes.Gui.PathElipsisLabel();
            this.cancelBtn = new DaldeVia.Windows.Themes.Gui.ThemedButton();
            this.ClientPanel.SuspendLayout();
            this.TitleBar.SuspendLayout();
            this.LayoutMainPanel.SuspendLayout();
            this.ControlBoxPanel.SuspendLayout();
            this.ControlBoxDelimiter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.FormIconBox)).BeginInit();
            this.MainPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.logoPicture)).BeginInit();
            this.SuspendLayout();
            // 
            // ClientPanel
            //
            this.ClientPanel.BackColor = System.Drawing.Color.White;
            this.ClientPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.ClientPanel.Controls.Add(this.cancelBtn);
            this.ClientPanel.Controls.Add(this.progressLb);
            this.ClientPanel.Controls.Add(this.panel1);
            this.ClientPanel.Controls.Add(this.progressBar);
            this.ClientPanel.Controls.Add(this.MainLb);
            this.ClientPanel.Controls.Add(this.logoPicture);
            this.ClientPanel.Size = new System.Drawing.Size(420, 102);
            this.ClientPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.ClientPanel_Paint);
            // 
            // TitleBar
            // 
            this.TitleBar.Size = new System.Drawing.Size(420, 20);
            // 
            // CaptionLabel
            // 
            this.CaptionLabel.Size = new System.Drawing.Size(311, 20);
            this.CaptionLabel.Text = "MiniWizardProvider";
            // 
            // CloseBtn
            // 
            this.CloseBtn.FlatAppearance.BorderSize = 0;
            this.CloseBtn.FlatAppearance.MouseDownBackColor = System.Drawing.Color.CornflowerBlue;
            this.CloseBtn.FlatAppearance.MouseOverBackColor = System.Drawing.Color.LightSteelBlue;
            // 
            // LayoutMainPanel
            // 
            this.LayoutMainPanel.Size = new System.Drawing.Size(420, 103);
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
            this.ControlBoxDelimiter.Location = new System.Drawing.Point(335, 0);
            // 
            // MainPanel
            // 
            this.MainPanel.Size = new System.Drawing.Size(424, 127);
            // 
            // logoPicture
            // 
            this.logoPicture.BackColor = System.Drawing.Color.Transparent;
            this.logoPicture.Dock = System.Windows.Forms.DockStyle.Left;
            this.logoPicture.Image = ((System.Drawing.Image)(resources.GetObject("logoPicture.Image")));
            this.logoPicture.Location = new System.Drawing.Point(0, 0);
            this.logoPicture.Name = "logoPicture";
            this.logoPicture.Size = new System.Drawing.Size(133, 100);
            this.logoPicture.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.logoPicture.TabIndex = 0;
            this.logoPicture.TabStop = false;
            // 
            // MainLb
            // 
            this.MainLb.BackColor = System.Drawing.Color.Transparent;
            this.MainLb.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MainLb.Location = new System.Drawing.Point(135, 1);
            this.MainLb.Name = "MainLb";
            this.MainLb.Size = new System.Drawing.Size(277, 19);
            this.MainLb.TabIndex = 1;
            this.MainLb.Text = "Configuration en cours ...";
            this.MainLb.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // progressBar
            // 
            this.progressBar.AnimationSideWidth = 40F;
            this.progressBar.AnimationSpeedFactor = 1F;
            this.progressBar.BackColor = System.Drawing.Color.Transparent;
            this.progressBar.Cache = null;
            this.progressBar.CustomPaint = false;
            this.progressBar.EnableNormalAnimation = false;
            this.progressBar.GradientBottom = System.Drawing.Color.Silver;
            this.progressBar.GradientTop = System.Drawing.Color.DimGray;
            this.progressBar.Location = new System.Drawing.Point(138, 55);
            this.progressBar.Maximum = 2;
            this.progressBar.Name = "progressBar";
            this.progressBar.ShowBorders = true;
            this.progressBar.SideAnimationColor = System.Drawing.Color.Black;
            this.progressBar.Size = new System.Drawing.Size(277, 10);
            this.progressBar.TabIndex = 3;
            this.progressBar.Value = 1;
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.Black;
            this.panel1.Dock = System.Windows.Forms.DockStyle.Left;
            this.panel1.Location = new System.Drawing.Point(133, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(1, 100);
            this.panel1.TabIndex = 4;
            // 
            // progressLb
            // 
            this.progressLb.BackColor = System.Drawing.Color.Transparent;
            this.progressLb.Location = new System.Drawing.Point(136, 23);
            this.progressLb.Name = "progressLb";
            this.progressLb.Size = new System.Drawing.Size(277, 26);
            this.progressLb.TabIndex = 5;
            this.progressLb.Text = "pathElipsisLabel1";
            // 
            // cancelBtn
            // 
            this.cancelBtn.AutoSizeImage = true;
            this.cancelBtn.ForceThemeColors = true;
            this.cancelBtn.Location = new System.Drawing.Point(313, 71);
            this.cancelBtn.Name = "cancelBtn";
            this.cancelBtn.OuterBorderColor = System.Drawing.Color.Black;
            this.cancelBtn.ShowAsDefaultButton = false;
            this.cancelBtn.Size = new System.Drawing.Size(99, 25);
            this.cancelBtn.TabIndex = 0;
            this.cancelBtn.Text = "Annuler";
            this.cancelBtn.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            // 
            // MiniWizardGui
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(424, 127);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = true;
            this.MinimizeBox = true;
            this.Name = "MiniWizardGui";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MiniWizardProvider";
            this.ClientPanel.ResumeLayout(false);
            this.TitleBar.ResumeLayout(false);
            this.LayoutMainPanel.ResumeLayout(false);
            this.ControlBoxPanel.ResumeLayout(false);
            this.ControlBoxDelimiter.ResumeLayout(false);
            this.ControlBoxDelimiter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.FormIconBox)).EndInit();
            this.MainPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.logoPicture)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
        private System.Windows.Forms.Panel panel1;
        public DaldeVia.Windows.Themes.Gui.ThemedProgressBar progressBar;
        public DaldeVia.Windows.Themes.Gui.PathElipsisLabel progressLb;
        public System.Windows.Forms.Label MainLb;
        public DaldeVia.Windows.Themes.Gui.ThemedButton cancelBtn;
        public System.Windows.Forms.PictureBox logoPicture;
    }
}
