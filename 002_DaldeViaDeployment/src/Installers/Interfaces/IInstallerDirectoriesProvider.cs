namespace DaldeVia.Deployment.Installers.Interfaces
{
	/// <summary>
	/// Globally exposes directories methods for any Installers 
	/// </summary>
	public interface IInstallerDirectoriesProvider
    {
		/// <summary>
		/// Solves directories variables in the given string corresponding to the literal path
		/// Notably, this method solves ###-TARGETDIR-### and ###-PROGRAMFILES### variables
		/// </summary>
		/// <param name="PathFmt">The source string to parse</param>
		/// <param name="TargetDir">A default string to take into account instead of ###-TARGETDIR-###</param>
		/// <returns>The bounded path corresponding to variables in PathFmt</returns>
		string FormatPath(string PathFmt, string TargetDir);

        /// <summary>
        /// Registers a variable for FormatPath to substitute; the effect of adding a name twice is
        /// up to the implementation.
        /// </summary>
        void AddRegisteredVariable(string variable, string value);
        void RemoveRegisteredVariable(string variable);
    }
}
