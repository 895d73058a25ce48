namespace DaldeVia.Deployment.Installers.DreamWorker.Workers.Registry
{
	/// <summary>
	/// Spécifie un mode de création de la clé de haut niveau
	/// </summary>
	public enum RegistryKeyCreationMode : byte
    {
		/// <summary>
		/// Le régistre utilisera cette clé uniquement comme clée racine de l'arbre où seront inscrites les données
		/// Il ne la traitera donc pas en lui meme
		/// </summary>
		PlaceHolder = 0,
        /// <summary>
        /// Lors de la sauvegarde du régistre, cette clef ne sera pas créée : elle doit préalablement être présente
        /// </summary>
        Never = 1,
		/// <summary>
		/// Lors de la sauvegarde du régistre, cette clef sera créée uniquement si elle ne préxiste pas dans le chemin donné
		/// </summary>
        CreateIfNotExists = 2,
        /// <summary>
        /// Lors de la sauvegarde du régistre, cette clef sera créée uniquement si elle ne préxiste pas dans le chemin donné.
        /// Si elle existe déjà, son contenu actuel sera effacé et renouvellé
        /// </summary>
		OverwriteOnlyIfExists = 3,
        /// <summary>
        /// Lors de la sauvegarde du régistre, cette clef sera toujours créée en utilisant son chemin d'instantiation comme base de répertoire sous la clef racine du régistre.
        /// Ceci peut effacer des clefs sous-jacentes si elles préxistent dans le chemin d'instantiation.
        /// Préférez l'utilisation de <see cref="OverwriteOnlyIfExists"/> si cela devient nécessaire
        /// </summary>
        CreateAlways = 4
    }
}
