namespace DaldeVia.Deployment.Wizards.Dialogs
{
    partial class MissingMediaDialog
    {
        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager sr = new System.ComponentModel.ComponentResourceManager(typeof(MissingMediaDialog));
            this.MessageLb = new System.Windows.Forms.Label();
            this.MediaBrowseLb = new System.Windows.Forms.Label();
            this.PanelSeparator = new System.Windows.Forms.Panel();
            this.MediaFileBrowse = new System.Windows.Forms.ComboBox();
            this.BrowseBtn = new DaldeVia.Windows.Themes.Gui.ThemedButton();
            this.OKBtn = new DaldeVia.Windows.Themes.Gui.ThemedButton();
            this.CancelBtn = new DaldeVia.Windows.Themes.Gui.ThemedButton();
            this.MediaFileOpen = new System.Windows.Forms.OpenFileDialog();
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
            this.ClientPanel.BackColor = System.Drawing.Color.White;
            this.ClientPanel.Controls.Add(this.CancelBtn);
            this.ClientPanel.Controls.Add(this.OKBtn);
            this.ClientPanel.Controls.Add(this.BrowseBtn);
            this.ClientPanel.Controls.Add(this.MediaFileBrowse);
            this.ClientPanel.Controls.Add(this.MediaBrowseLb);
            this.ClientPanel.Controls.Add(this.PanelSeparator);
            this.ClientPanel.Controls.Add(this.MessageLb);
            this.ClientPanel.Size = new System.Drawing.Size(402, 230);
            this.ClientPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.ClientPanel_Paint);
            // 
            // TitleBar
            // 
            this.TitleBar.Size = new System.Drawing.Size(402, 20);
            // 
            // CaptionLabel
            // 
            this.CaptionLabel.Size = new System.Drawing.Size(402, 20);
            this.CaptionLabel.Text = "Une archive est introuvable";
            // 
            // CloseBtn
            // 
            this.CloseBtn.FlatAppearance.BorderSize = 0;
            this.CloseBtn.FlatAppearance.MouseDownBackColor = System.Drawing.Color.CornflowerBlue;
            this.CloseBtn.FlatAppearance.MouseOverBackColor = System.Drawing.Color.LightSteelBlue;
            // 
            // LayoutMainPanel
            // 
            this.LayoutMainPanel.Size = new System.Drawing.Size(402, 231);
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
            this.ControlBoxDelimiter.Location = new System.Drawing.Point(296, 0);
            // 
            // MainPanel
            // 
            this.MainPanel.Size = new System.Drawing.Size(406, 255);
            // 
            // MessageLb
            // 
            this.MessageLb.BackColor = System.Drawing.Color.Transparent;
            this.MessageLb.Dock = System.Windows.Forms.DockStyle.Top;
            this.MessageLb.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MessageLb.Location = new System.Drawing.Point(0, 0);
            this.MessageLb.Name = "MessageLb";
            this.MessageLb.Size = new System.Drawing.Size(402, 76);
            this.MessageLb.TabIndex = 0;
            this.MessageLb.Text = "Archive manquante";
            this.MessageLb.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // MediaBrowseLb
            // 
            this.MediaBrowseLb.BackColor = System.Drawing.Color.Transparent;
            this.MediaBrowseLb.Dock = System.Windows.Forms.DockStyle.Top;
            this.MediaBrowseLb.Location = new System.Drawing.Point(0, 77);
            this.MediaBrowseLb.Name = "MediaBrowseLb";
            this.MediaBrowseLb.Size = new System.Drawing.Size(402, 23);
            this.MediaBrowseLb.TabIndex = 1;
            this.MediaBrowseLb.Text = "Veuillez choisir le chemin du fichier correspondant à l\'archive manquante :";
            this.MediaBrowseLb.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // PanelSeparator
            // 
            this.PanelSeparator.BackColor = System.Drawing.Color.Black;
            this.PanelSeparator.Dock = System.Windows.Forms.DockStyle.Top;
            this.PanelSeparator.Location = new System.Drawing.Point(0, 76);
            this.PanelSeparator.Name = "PanelSeparator";
            this.PanelSeparator.Size = new System.Drawing.Size(402, 1);
            this.PanelSeparator.TabIndex = 2;
            // 
            // MediaFileBrowse
            // 
            this.MediaFileBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.MediaFileBrowse.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this.MediaFileBrowse.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.FileSystem;
            this.MediaFileBrowse.FormattingEnabled = true;
            this.MediaFileBrowse.Location = new System.Drawing.Point(10, 103);
            this.MediaFileBrowse.Name = "MediaFileBrowse";
            this.MediaFileBrowse.Size = new System.Drawing.Size(382, 21);
            this.MediaFileBrowse.TabIndex = 3;
            // 
            // BrowseBtn
            // 
            this.BrowseBtn.ForceThemeColors = true;
            this.BrowseBtn.Location = new System.Drawing.Point(10, 130);
            this.BrowseBtn.Name = "BrowseBtn";
            this.BrowseBtn.OuterBorderColor = System.Drawing.Color.Black;
            this.BrowseBtn.Size = new System.Drawing.Size(85, 25);
            this.BrowseBtn.TabIndex = 4;
            this.BrowseBtn.Text = "parcourir ...";
            this.BrowseBtn.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.BrowseBtn.Click += new System.EventHandler(this.BrowseBtn_Click);
            // 
            // OKBtn
            // 
            this.OKBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.OKBtn.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.OKBtn.ForceThemeColors = true;
            this.OKBtn.Location = new System.Drawing.Point(10, 195);
            this.OKBtn.Name = "OKBtn";
            this.OKBtn.OuterBorderColor = System.Drawing.Color.Black;
            this.OKBtn.Size = new System.Drawing.Size(85, 25);
            this.OKBtn.TabIndex = 5;
            this.OKBtn.Text = "OK";
            this.OKBtn.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            // 
            // CancelBtn
            // 
            this.CancelBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.CancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelBtn.ForceThemeColors = true;
            this.CancelBtn.Location = new System.Drawing.Point(307, 195);
            this.CancelBtn.Name = "CancelBtn";
            this.CancelBtn.OuterBorderColor = System.Drawing.Color.Black;
            this.CancelBtn.Size = new System.Drawing.Size(85, 25);
            this.CancelBtn.TabIndex = 6;
            this.CancelBtn.Text = "Annuler";
            this.CancelBtn.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            // 
            // MissingMediaDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(406, 255);
            this.Icon = ((System.Drawing.Icon)(sr.GetObject("$this.Icon")));
            this.MaximizeBox = true;
            this.MinimizeBox = true;
            this.Name = "MissingMediaDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Une archive est introuvable";
            this.TopMost = true;
            this.ClientPanel.ResumeLayout(false);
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

        public System.Windows.Forms.Label MessageLb;
        public System.Windows.Forms.Label MediaBrowseLb;
        public System.Windows.Forms.Panel PanelSeparator;
        public System.Windows.Forms.ComboBox MediaFileBrowse;
        public DaldeVia.Windows.Themes.Gui.ThemedButton BrowseBtn;
        public DaldeVia.Windows.Themes.Gui.ThemedButton CancelBtn;
        public DaldeVia.Windows.Themes.Gui.ThemedButton OKBtn;
        public System.Windows.Forms.OpenFileDialog MediaFileOpen;
    }
}
