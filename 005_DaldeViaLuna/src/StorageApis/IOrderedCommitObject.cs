namespace DaldeVia.Luna.StorageApis
{
    /// <summary>
    /// Délégation de méthode de sauvegarde interne de contexte
    /// </summary>
    /// <include file='documentation.xml' path='documentation/*'/>
    public delegate void CommitContextMethod();

    /// <summary>
    /// Spécifie une instance d'objet pouvant exécuter un commit suivant l'ordre d'exécution de l'objet
    /// </summary>
    /// <include file='documentation.xml' path='documentation/*'/>
    public interface IOrderedCommitObject
    {
        /// <summary>
        /// Runs commitMethod within this object's own commit order instead of at once.
        /// </summary>
        void ExecuteCommitMethod(CommitContextMethod commitMethod);
    }
}
