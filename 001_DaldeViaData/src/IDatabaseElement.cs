namespace DaldeVia.Data
{
    /// <summary>
    /// This is an interface used in place of direct access to DataBase and DatabaseSegments
    /// </summary>
    public interface IDatabaseElement
    {
        /// <summary>
        /// Tells whether the element is attached to a parent database.
        /// </summary>
        bool HaveParent { get;}
        IDatabase ParentDatabase { get;}
        bool HavePassword { get; }
        /// <summary>
        /// Sets a password on the element; HavePassword reports whether one is set.
        /// </summary>
        void SetPassword(string password);
    }
}
