using System;
using System.Collections.Generic;
using DaldeVia.Luna;
using DaldeVia.Luna.BaseTypes;
using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.StorageApis;
using DaldeVia.Luna.FS;
using DaldeVia.Data.Implementations.Luna.Streams;
using System.Runtime.CompilerServices;

namespace DaldeVia.Data.Implementations.Luna
{
	/// <summary>
	/// Classe gérant les mappages de nœuds Luna et des mots de passes utilisés par le nœud associé
	/// </summary>
	public sealed class DatabasePasswordsManager
	{
		/// <summary>
		/// Dictionaire des mappages et des mots de passes
		/// </summary>
		private SortedDictionary<ulong, string> Passwords { get; set; }

		/// <summary>
		/// Objet verrou pour la syncronisation
		/// </summary>
		private object sync = new object();

		/// <summary>
		/// Initialise une nouvelle intance de cette classe
		/// </summary>
		public DatabasePasswordsManager()
		{
			// Keys are node indices. Each node holds at most one password, and a later SetPassword
			// overwrites the earlier one.
			this.Passwords = new SortedDictionary<ulong, string>();
		}

		/// <summary>
		/// Tente d'obtenir un mot de passe
		/// </summary>
		/// <param name="node">Index du nœud</param>
		/// <param name="password">Mot de passe obtenu si la méthode renvoi vraie</param>
		/// <returns>Vrai si le mot de passe a été trouvé</returns>
		public bool TryGetPassword(ulong node, out string password)
		{
			// Every access takes sync, so the dictionary can be shared between threads.
			lock (sync) return Passwords.TryGetValue(node, out password);
		}

		/// <summary>
		/// Définit un mot de passe sur un nœud donné
		/// </summary>
		/// <param name="node">Index du nœud</param>
		/// <param name="password">Mot de passe à associer au nœud</param>
		public void SetPassword(ulong node, string password) { lock (sync) Passwords[node] = password; }

		/// <summary>
		/// Supprime un mot de passe associé à un nœud
		/// </summary>
		/// <param name="node">Nœud</param>
		public void RemovePassword(ulong node) { lock (sync) Passwords.Remove(node); }
	}
}
