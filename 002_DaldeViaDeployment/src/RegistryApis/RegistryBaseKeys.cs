namespace DaldeVia.Deployment.RegistryApis
{
    /// <summary>
    /// Mnémonic tags for common registry root keys
    /// </summary>
    public static class RegistryBaseKeys
    {
        /// <summary>
        /// The classes root registry key
        /// </summary>
        public const string HKEY_CLASSES_ROOT = @"HKEY_CLASSES_ROOT";
        /// <summary>
        /// The current user registry key
        /// </summary>
        public const string HKEY_CURRENT_USER = @"HKEY_CURRENT_USER";
        /// <summary>
        /// The local machine registry key
        /// </summary>
        public const string HKEY_LOCAL_MACHINE = @"HKEY_LOCAL_MACHINE";
        /// <summary>
        /// The users registry key
        /// </summary>
        public const string HKEY_USERS = @"HKEY_USERS";
        /// <summary>
        /// The current configuration registry key
        /// </summary>
        public const string HKEY_CURRENT_CONFIG = @"HKEY_CURRENT_CONFIG";
    }

}
