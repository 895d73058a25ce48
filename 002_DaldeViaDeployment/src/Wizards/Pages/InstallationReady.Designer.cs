namespace DaldeVia.Deployment.Wizards.Pages
{
    partial class InstallationReady
    {
        /// <summary> 
        /// Variable nécessaire au concepteur.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Nettoyage des ressources utilisées.
        /// </summary>
        /// <param name="disposing">true si les ressources managées doivent être supprimées ; sinon, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Code généré par le Concepteur de composants

        /// <summary> 
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas 
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
            this.InstallReadyLb = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // InstallReadyLb
            // 
            this.InstallReadyLb.Dock = System.Windows.Forms.DockStyle.Fill;
            this.InstallReadyLb.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.InstallReadyLb.Location = new System.Drawing.Point(0, 0);
            this.InstallReadyLb.Name = "InstallReadyLb";
            this.InstallReadyLb.Size = new System.Drawing.Size(488, 283);
            this.InstallReadyLb.TabIndex = 5;
            this.InstallReadyLb.Text = "L\'assistant est pret à effectuer l\'opération demandée. \r\nCliquez sur Suivant pour" +
    " poursuivre.";
            this.InstallReadyLb.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // InstallationReady
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.InstallReadyLb);
            this.Name = "InstallationReady";
            this.ResumeLayout(false);
        }

        #endregion

        public System.Windows.Forms.Label InstallReadyLb;
    }
}
