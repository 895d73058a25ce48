namespace DaldeVia.Deployment.Wizards.Dialogs
{
    partial class SelectLangageDialog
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SelectLangageDialog));
            this.titleLb = new System.Windows.Forms.Label();
            this.SelectLangBox = new System.Windows.Forms.ComboBox();
            this.continueBtn = new DaldeVia.Windows.Themes.Gui.ThemedButton();
            this.CancelBtn = new DaldeVia.Windows.Themes.Gui.ThemedButton();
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
            this.ClientPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.ClientPanel.Controls.Add(this.CancelBtn);
            this.ClientPanel.Controls.Add(this.continueBtn);
            this.ClientPanel.Controls.Add(this.SelectLangBox);
            this.ClientPanel.Controls.Add(this.titleLb);
            this.ClientPanel.Size = new System.Drawing.Size(376, 98);
            // 
            // TitleBar
            // 
            this.TitleBar.Size = new System.Drawing.Size(376, 20);
            // 
            // CaptionLabel
            // 
            this.CaptionLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.CaptionLabel.Size = new System.Drawing.Size(376, 20);
            this.CaptionLabel.Text = "Sélection d'une langue";
            // 
            // CloseBtn
            // 
            this.CloseBtn.FlatAppearance.BorderSize = 0;
            this.CloseBtn.FlatAppearance.MouseDownBackColor = System.Drawing.Color.CornflowerBlue;
            this.CloseBtn.FlatAppearance.MouseOverBackColor = System.Drawing.Color.LightSteelBlue;
            // 
            // LayoutMainPanel
            // 
            this.LayoutMainPanel.Size = new System.Drawing.Size(376, 99);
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
            this.ControlBoxDelimiter.Location = new System.Drawing.Point(270, 0);
            // 
            // MainPanel
            // 
            this.MainPanel.Size = new System.Drawing.Size(380, 123);
            // 
            // titleLb
            // 
            this.titleLb.AutoSize = true;
            this.titleLb.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.titleLb.ForeColor = System.Drawing.Color.White;
            this.titleLb.Location = new System.Drawing.Point(21, 16);
            this.titleLb.Name = "titleLb";
            this.titleLb.Size = new System.Drawing.Size(201, 13);
            this.titleLb.TabIndex = 0;
            this.titleLb.Text = "Langue à utiliser pour l'installation";
            // 
            // SelectLangBox
            // 
            this.SelectLangBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.SelectLangBox.FormattingEnabled = true;
            this.SelectLangBox.Location = new System.Drawing.Point(24, 32);
            this.SelectLangBox.Name = "SelectLangBox";
            this.SelectLangBox.Size = new System.Drawing.Size(324, 21);
            this.SelectLangBox.TabIndex = 1;
            // 
            // continueBtn
            // 
            this.continueBtn.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.continueBtn.ForceThemeColors = true;
            this.continueBtn.Location = new System.Drawing.Point(24, 59);
            this.continueBtn.Name = "continueBtn";
            this.continueBtn.OuterBorderColor = System.Drawing.Color.Black;
            this.continueBtn.Size = new System.Drawing.Size(93, 28);
            this.continueBtn.TabIndex = 0;
            this.continueBtn.Text = "Continuer";
            this.continueBtn.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            // 
            // CancelBtn
            // 
            this.CancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelBtn.ForceThemeColors = true;
            this.CancelBtn.Location = new System.Drawing.Point(255, 59);
            this.CancelBtn.Name = "CancelBtn";
            this.CancelBtn.OuterBorderColor = System.Drawing.Color.Black;
            this.CancelBtn.Size = new System.Drawing.Size(93, 28);
            this.CancelBtn.TabIndex = 2;
            this.CancelBtn.Text = "Annuler";
            this.CancelBtn.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            // 
            // SelectLangageDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(380, 123);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = true;
            this.MinimizeBox = true;
            this.Name = "SelectLangageDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Sélection d'une langue";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.SelectLangageDialog_FormClosed);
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

        private System.Windows.Forms.ComboBox SelectLangBox;
        private System.Windows.Forms.Label titleLb;
        private DaldeVia.Windows.Themes.Gui.ThemedButton CancelBtn;
        private DaldeVia.Windows.Themes.Gui.ThemedButton continueBtn;
    }
}
