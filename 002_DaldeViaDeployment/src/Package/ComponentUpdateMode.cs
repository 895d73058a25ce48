namespace DaldeVia.Deployment.Package
{
    /// <summary>
    /// Specifies an update mode for a component in the upgrade process
    /// </summary>
    public enum ComponentUpdateMode : int
    {
        /// <summary>
        /// The component is to be managed by the update - install process normally
        /// </summary>
        NormalComponent = 0,

        /// <summary>
        /// The component has already been updated, and will be skipped in the update - install prcess
        /// All of its datas are ignored.
        /// </summary>
        IgnoredComponent = 1,

        /// <summary>
        /// The component has already been updated, but its files must be removed.
        /// The dependences are kept.
        /// </summary>
        DeleteComponent = 2,

        /// <summary>
        /// The component has already been updated, and the actual datas will be updated with continous datas.
        /// </summary>
        UpdateComponent = 3
    }
}
