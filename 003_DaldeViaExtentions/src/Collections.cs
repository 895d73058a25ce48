using System;

namespace DaldeVia.Extentions
{
	/// <summary>
	/// Exception type for extension failures; carries only a message.
	/// </summary>
	public class ExtentionException : Exception
	{
		public ExtentionException()
		{

		}
		public ExtentionException(string message)
			: base(message)
		{

		}

	}
}

namespace DaldeVia.Extentions.Collection
{
	public interface IPluginElement
	{
        /// <summary>
        /// Indique si des extentions ont été lues depuis ce plugin
        /// </summary>
        bool Loaded { get; }
		/// <summary>
		/// Des erreurs ont été encontrées lors du chargement du fichier
		/// </summary>
		bool ContainsError { get; }
        /// <summary>
        /// La dernière erreur encontrée si il y en a une
        /// </summary>
		Exception LastError { get; }
		/// <summary>
		/// Retourne la liste des extentions qui ont été chargées depuis le processus
		/// de lecture de l'assembly
		/// Null expliquant que l'extention n'a pas été lue et le résultat de ObjLoadExtention utilisé à la place
		/// </summary>
		ExtentionModel[] ObjExtentions { get; }
		/// <summary>
		/// Loads the extensions from the plugin file and returns them typed as the base interface.
		/// </summary>
		ExtentionModel[] ObjLoadExtention();
	}
    /// <summary>
    /// Typed view of a plugin element restricted to extensions of type T.
    /// </summary>
    public interface IPluginElementGeneric<T> : IPluginElement where T : ExtentionModel
    {
        T[] Extentions { get; }
        T[] LoadExtention();
    }


}
