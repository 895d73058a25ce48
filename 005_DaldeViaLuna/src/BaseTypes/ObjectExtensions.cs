namespace DaldeVia.Luna.BaseTypes
{
    /// <summary>
    /// Tests de nullité en méthodes d'extension
    /// </summary>
    public static class ObjectExtensions
    {
        public static bool IsNull(this object o)
        {
            return o == null;
        }

        public static bool IsNotNull(this object o)
        {
            return o != null;
        }
    }
}
