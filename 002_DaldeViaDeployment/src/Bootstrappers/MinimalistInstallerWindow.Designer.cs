namespace DaldeVia.Deployment.Bootstrappers
{
    partial class MinimalistInstallerWindow
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;        

        private System.Windows.Forms.PictureBox pictureBox1;
        private DaldeVia.Windows.Themes.Gui.ThemedButton themedButton1;
        public DaldeVia.Windows.Themes.Gui.ThemedProgressBar ProgressBarIndicator;
        private System.Windows.Forms.Label label1;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MinimalistInstallerWindow));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.ProgressBarIndicator = new DaldeVia.Windows.Themes.Gui.ThemedProgressBar();
            this.themedButton1 = new DaldeVia.Windows.Themes.Gui.ThemedButton();
            this.label1 = new System.Windows.Forms.Label();
            this.ClientPanel.SuspendLayout();
            this.TitleBar.SuspendLayout();
            this.LayoutMainPanel.SuspendLayout();
            this.ControlBoxPanel.SuspendLayout();
            this.ControlBoxDelimiter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.FormIconBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // ClientPanel
            // 
            this.ClientPanel.Controls.Add(this.label1);
            this.ClientPanel.Controls.Add(this.themedButton1);
            this.ClientPanel.Controls.Add(this.ProgressBarIndicator);
            this.ClientPanel.Controls.Add(this.pictureBox1);
            this.ClientPanel.Size = new System.Drawing.Size(418, 138);
            this.ClientPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.ClientPanel_Paint);
            // 
            // TitleBar
            // 
            this.TitleBar.Size = new System.Drawing.Size(418, 20);
            // 
            // CaptionLabel
            // 
            this.CaptionLabel.Size = new System.Drawing.Size(418, 20);
            this.CaptionLabel.Text = "DaldeVia Installer";
            // 
            // CloseBtn
            // 
            this.CloseBtn.FlatAppearance.BorderSize = 0;
            this.CloseBtn.FlatAppearance.MouseDownBackColor = System.Drawing.Color.CornflowerBlue;
            this.CloseBtn.FlatAppearance.MouseOverBackColor = System.Drawing.Color.LightSteelBlue;
            // 
            // LayoutMainPanel
            // 
            this.LayoutMainPanel.Size = new System.Drawing.Size(418, 139);
            // 
            // MinimizeBtn
            // 
            this.MinimizeBtn.FlatAppearance.BorderSize = 0;
            this.MinimizeBtn.FlatAppearance.MouseDownBackColor = System.Drawing.Color.CornflowerBlue;
            this.MinimizeBtn.FlatAppearance.MouseOverBackColor = System.Drawing.Color.LightSteelBlue;
            // 
            // MaximizeBtn
            // 
            this.MaximizeBtn.FlatAppearance.BorderSize = 0;
            this.MaximizeBtn.FlatAppearance.MouseDownBackColor = System.Drawing.Color.CornflowerBlue;
            this.MaximizeBtn.FlatAppearance.MouseOverBackColor = System.Drawing.Color.LightSteelBlue;
            // 
            // ControlBoxDelimiter
            // 
            this.ControlBoxDelimiter.Location = new System.Drawing.Point(312, 0);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Left;
            this.pictureBox1.Image = global::DaldeVia.Deployment.Properties.Resources.ecran1;
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(124, 138);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // ProgressBarIndicator
            // 
            this.ProgressBarIndicator.Cache = null;
            this.ProgressBarIndicator.GradientBottom = System.Drawing.Color.Silver;
            this.ProgressBarIndicator.GradientTop = System.Drawing.Color.White;
            this.ProgressBarIndicator.Location = new System.Drawing.Point(130, 95);
            this.ProgressBarIndicator.Maximum = 100;
            this.ProgressBarIndicator.Name = "ProgressBarIndicator";
            this.ProgressBarIndicator.ShowBorders = true;
            this.ProgressBarIndicator.Size = new System.Drawing.Size(278, 10);
            this.ProgressBarIndicator.TabIndex = 1;
            this.ProgressBarIndicator.Value = 50;
            // 
            // themedButton1
            // 
            this.themedButton1.BackColor = System.Drawing.Color.FromArgb(0, 255, 255, 255);
            this.themedButton1.DefaultScheme = true;
            this.themedButton1.DialogResult = System.Windows.Forms.DialogResult.None;
            this.themedButton1.FlatAppearance.BorderSize = 0;
            this.themedButton1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.themedButton1.Hint = "";
            this.themedButton1.Location = new System.Drawing.Point(312, 111);
            this.themedButton1.Name = "themedButton1";
            this.themedButton1.Scheme = DaldeVia.Windows.Themes.Gui.ThemedButton.Schemes.Office2007hover;
            this.themedButton1.Size = new System.Drawing.Size(96, 24);
            this.themedButton1.TabIndex = 2;
            this.themedButton1.Text = "Annuler";
            this.themedButton1.UseVisualStyleBackColor = false;
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.Color.White;
            this.label1.Location = new System.Drawing.Point(130, 2);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(278, 83);
            this.label1.TabIndex = 3;
            this.label1.Text = "Configuration en cours du produit";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // MinimalistInstallerWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CanResize = false;
            this.ClientSize = new System.Drawing.Size(422, 163);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = true;
            this.MinimizeBox = true;
            this.Name = "MinimalistInstallerWindow";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DaldeVia Installer";
            this.ClientPanel.ResumeLayout(false);
            this.TitleBar.ResumeLayout(false);
            this.LayoutMainPanel.ResumeLayout(false);
            this.ControlBoxPanel.ResumeLayout(false);
            this.ControlBoxDelimiter.ResumeLayout(false);
            this.ControlBoxDelimiter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.FormIconBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
