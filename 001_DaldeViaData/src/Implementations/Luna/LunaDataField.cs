using System;
using DaldeVia.Luna;
using System.IO;
using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.FS;
using DaldeVia.Luna.BaseTypes;
using DaldeVia.Data.Implementations.Luna.Streams;
using System.Runtime.CompilerServices;

namespace DaldeVia.Data.Implementations.Luna
{
	/// <summary>
	/// Classe de conteneur de données agissant en tant que gestionnaire de trois flux :<br />
	/// - flux de valeur (appelé par des propriétés value, IsNullValue, ValueStreamLength, ValueStream, ValueStreamCompressionMethod)<br />
	/// - flux usage indéterminé (appelé par des propriétés Reserved, IsNullReserved, ReservedStreamLength, ReservedStream, ReservedStreamCompressionMethod)<br />
	/// - flux BLOB (appelé par des propriétés IsNullBlob, BlobStreamLength, BlobStream, BlobStreamCompressionMethod)<br />
	/// Cette classe implémente les fonctions spécifiquement pour le système de fichiers Luna
	/// </summary>
	[Serializable]
	public class LunaDataField : IDataField, INamableObject, IParentComitable, IDatabaseDeletable, IDatabaseElement, ILockable
	{
		#region Private and protected fields

		private ILunaNode node;
		private LunaDatabase database;
		private LunaDataEntry parent;

		/// <summary>
		/// Vrai si cette instance est supprimable
		/// </summary>
		protected bool canDelete;

		/// <summary>
		/// Obtient le nœud géré par cette classe
		/// </summary>
		protected virtual ILunaNode Node { get { return node; } }
		#endregion

		#region Public properties
		/// <summary>
		/// Obtient la base de donnée associée à ce champ. Peut être nulle.
		/// </summary>
		public virtual LunaDatabase LunaDatabase { get { return database; } }

		/// <summary>
		/// Obtient l'entrée parente à ce champ. Peut être nulle.
		/// </summary>
		public virtual LunaDataEntry LunaParent { get { return parent; } }
		#endregion

		#region Protected fields

		/// <summary>
		/// Objet verrou pour la syncronisation
		/// </summary>
		protected object this_lock = new object();

		/// <summary>
		/// Flux de valeur
		/// </summary>
		protected ILunaSequentialChild valueStream = null;

		/// <summary>
		/// Flux de usage indéterminé
		/// </summary>
		protected ILunaSequentialChild reservedStream = null;

		/// <summary>
		/// Flux BLOB
		/// </summary>
		protected ILunaSequentialChild blobStream = null;

		/// <summary>
		/// Stream extérieur du flux de valeur en interne
		/// </summary>
		protected ILunaExtendedStream privateValueStream = null;

		/// <summary>
		/// Stream extérieur du flux de usage indéterminé en interne
		/// </summary>
		protected ILunaExtendedStream privateReservedStream = null;

		/// <summary>
		/// Stream extérieur du flux BLOB en interne
		/// </summary>
		protected ILunaExtendedStream privateBlobStream = null;

		/// <summary>
		/// Stream extérieur du flux de valeur
		/// </summary>
		protected LunaRefCountedStreamWrapper<ILunaExtendedStream> publicValueStream = null;

		/// <summary>
		/// Stream extérieur du flux d'usage indéterminé
		/// </summary>
		protected LunaRefCountedStreamWrapper<ILunaExtendedStream> publicReservedStream = null;

		/// <summary>
		/// Stream extérieur du flux BLOB
		/// </summary>
		protected LunaRefCountedStreamWrapper<ILunaExtendedStream> publicBlobStream = null;
		#endregion

		/// <summary>
		/// Initialise une nouvelle instance de cette classe
		/// </summary>
		/// <param name="database">Base de donnée à associer à ce champ</param>
		/// <param name="node">Nœud du système de fichier Luna à associer</param>
		/// <param name="parent">Entrée parent pour ce champ</param>
		/// <param name="canDelete">Si vrai, le champ pourra être supprimé. Sinon, une exception sera automatiquement levée lors de l'appel à la méthode Delete</param>
		public LunaDataField(LunaDatabase database, ILunaNode node, LunaDataEntry parent, bool canDelete)
		{
			this.node = node;
			this.database = database;
			this.parent = parent;
			this.canDelete = canDelete;

			ArgumentsHelper.CheckNullArg(parent, "parent");
			ArgumentsHelper.CheckNullArg(node, "node");
			ArgumentsHelper.CheckNullArg(database, "database");

			// Makes sure the node has at least three sequential children. The Access_* methods
			// rely on fixed indices: 0 for the value, 1 for reserved and 2 for the blob. Existing
			// children are never removed.
			lock (this.LunaDatabase.ThisLock)
			{
				while (Node.SequentialChilds_Count < 3) Node.SequentialChilds_Add();
			}
		}

		/// <summary>
		/// Lors de la première utilisation, ouvre le flux
		/// </summary>
		protected virtual void Access_BlobStream()
		{
			// Double-checked opening. The outer test skips the lock once the stream is open. The
			// inner test stops a second thread that waited on the lock from opening the stream
			// again.
			if (privateBlobStream == null)
			{
				lock (this_lock)
				{
					if (privateBlobStream == null)
					{
						// The lock order is always this_lock first, then the database lock. Delete
						// and UnloadStreams take them in the same order.
						lock (this.LunaDatabase.ThisLock)
						{
							blobStream = Node.SequentialChilds_Get(2);
							if (blobStream.Closed) throw new InvalidOperationException("blobStream.Closed");
							// Returns the internal stream and gives back the ref-counted public
							// wrapper through the out parameter. The two are stored together and
							// UnloadStreams clears them together.
							privateBlobStream = database.OpenPublicStream(blobStream, out publicBlobStream);
						}
					}
				}
			}
		}

		/// <summary>
		/// Lors de la première utilisation, ouvre le flux
		/// </summary>
		protected virtual void Access_ReservedStream()
		{
			if (privateReservedStream == null)
			{
				lock (this_lock)
				{
					if (privateReservedStream == null)
					{
						lock (this.LunaDatabase.ThisLock)
						{
							// The reserved stream is always sequential child 1.
							reservedStream = Node.SequentialChilds_Get(1);
							if (reservedStream.Closed) throw new InvalidOperationException("reservedStream.Closed");
							privateReservedStream = database.OpenPublicStream(reservedStream, out publicReservedStream);
						}
					}
				}
			}
		}

		/// <summary>
		/// Lors de la première utilisation, ouvre le flux
		/// </summary>
		protected virtual void Access_ValueStream()
		{
			if (privateValueStream == null)
			{
				lock (this_lock)
				{
					if (privateValueStream == null)
					{
						lock (this.LunaDatabase.ThisLock)
						{
							// The value stream is always sequential child 0.
							valueStream = Node.SequentialChilds_Get(0);
							if (valueStream.Closed) throw new InvalidOperationException("valueStream.Closed");
							privateValueStream = database.OpenPublicStream(valueStream, out publicValueStream);
						}
					}
				}
			}
		}

		/// <summary>
		/// Se produit lorsque la propriété Name est changée. Gérée en interne par RaiseOnNameChanged
		/// </summary>
		public event EventHandler OnNameChanged;
		/// <summary>
		/// Lève l'évènement OnNameChanged. Méthode mutlithread safe
		/// </summary>
		protected virtual void RaiseOnNameChanged()
		{
			if (OnNameChanged != null) OnNameChanged(this, EventArgs.Empty);
		}

		#region Implementation of INamableObject

		/// <summary>
		/// Renvoi ou puis définit le nom de cet objet
		/// </summary>
		public virtual string Name
		{
			get
			{
				return Node.Name;
			}
			set
			{
				lock (this_lock)
				{
					// The parent's default value field cannot be renamed. The test compares
					// references with Parent.ValueField.
					if (this == Parent.ValueField) throw new System.InvalidOperationException("Le nom du field par défaut ne peut pas être changé");
					// The node is written and the event raised only when the name actually
					// changes.
					if (value != Name)
					{
						Node.Name = value;
						RaiseOnNameChanged();
					}
				}
			}
		}

		/// <summary>
		/// Renomme ou définit le nom de cet objet
		/// </summary>
		/// <param name="key">Clé de locking. Peut être nulle.</param>
		/// <param name="newName">Nouveau nom à définir</param>
		public virtual void setName(object key, string newName)
		{
			Name = newName;
		}
		#endregion

		#region Implementation of IParentComitable
		/// <summary>
		/// Se produit lors de l'appel à la méthode CommitParent
		/// </summary>
		public event EventHandler OnParentCommited;

		/// <summary>
		/// Effectue un commit sur le parent de cet objet. En règle générale, cette méthode ne devrait jamais retourner faux.
		/// </summary>
		/// <returns>Vrai si le commit s'est effectué avec succès, sinon faux.</returns>
		public virtual bool CommitParent()
		{
			lock (this_lock)
			{
				// This commits the whole database, not only the parent entry. If Commit throws,
				// OnParentCommited is not raised.
				LunaDatabase.Commit();
				if (OnParentCommited != null) OnParentCommited(this, EventArgs.Empty);
				return true;
			}
		}
		#endregion

		#region Implementation of IDatabaseDeletable

		/// <summary>
		/// Se produit juste avant que l'objet soit supprimé.
		/// </summary>
		public event EventHandler OnBeforeDelete;

		/// <summary>
		/// Se produit juste après que l'objet ait été définitivement supprimé.
		/// </summary>
		public event EventHandler OnAfterDelete;

		/// <summary>
		/// Lève l'évènement OnBeforeDelete. Méthode multithread safe.
		/// </summary>
		public virtual void RaiseOnBeforeDelete()
		{
			if (OnBeforeDelete != null) OnBeforeDelete(this, EventArgs.Empty);
		}

		/// <summary>
		/// Lève l'évènement OnAfterDelete. Méthode multithread safe.
		/// </summary>
		public virtual void RaiseOnAfterDelete()
		{
			if (OnAfterDelete != null) OnAfterDelete(this, EventArgs.Empty);
		}

		/// <summary>
		/// Renvoi vrai si cet objet peut être supprimé. Sinon, faux.<br />
		/// Un champ ne pourra pas être supprimé si l'entrée parente dit qu'il ne pourra pas être supprimé.<br />
		/// De plus, vous pouvez aussi vous interdire le droit à la suppression en utilisant le paramètre de constructeur canDelete
		/// </summary>
		public virtual bool CanDelete { get { return canDelete && Parent.CanDeleteField(this); } }

		/// <summary>
		/// Renvoi vrai si cet objet peut être supprimé. Sinon, faux. Le paramètre key n'est en rien utilisé, ainsi, <br />
		/// CanDeleteKey revient à la même chose que CanDelete<br />
		/// Un champ ne pourra pas être supprimé si l'entrée parente dit qu'il ne pourra pas être supprimé.<br />
		/// De plus, vous pouvez aussi vous interdire le droit à la suppression en utilisant le paramètre de constructeur canDelete
		/// </summary>
		/// <param name="key">Clé potentiellement nécessaire pour supprimer cet objet</param>
		public virtual bool CanDeleteKey(object key)
		{
			return CanDelete;
		}

		/// <summary>
		/// Supprime cette entrée + ses flux + ses champs + les champs qui lui sont associés.<br />
		/// Si Deleted est vrai et que cette méthode est de nouveau appelée, aucun exception ne sera levée et rien ne sera fait.
		/// </summary>
		public virtual void Delete()
		{
			lock (this_lock)
			{
				if (Deleted) return;
				lock (this.LunaDatabase.ThisLock)
				{
					// ThrowCannotDeleteError is expected to throw. The second throw only runs if
					// that helper returns.
					if (!CanDelete) { ExceptionsHelper.ThrowCannotDeleteError(); throw new InvalidOperationException("N'est pas cencé arriver ici"); }
					// A second call on an already deleted field does nothing.
					if (!Deleted)
					{
						RaiseOnBeforeDelete();
						// Streams are closed before the node is deleted. Node, parent and database
						// are then set to null, so the field cannot be used after deletion.
						UnloadStreams();
						Node.Delete();
						node = null;
						parent = null;
						database = null;
						deleted = true;
						RaiseOnAfterDelete();
					}
				}
			}
		}

		/// <summary>
		/// Ferme les streams ouverts associés à cet objet
		/// </summary>
		public virtual void UnloadStreams()
		{
			// Does nothing when no database is attached, as after Delete. Resetting the fields to
			// null lets the next access reopen each stream lazily.
			if (LunaDatabase != null) { lock (this_lock) { lock (this.LunaDatabase.ThisLock) {
						if (privateBlobStream != null)
							LunaDatabase.ClosePublicStream(privateBlobStream, true);
						if (privateReservedStream != null)
							LunaDatabase.ClosePublicStream(privateReservedStream, true);
						if (privateValueStream != null)
							LunaDatabase.ClosePublicStream(privateValueStream, true);
						privateBlobStream = privateReservedStream = privateValueStream = null;
						publicBlobStream = publicReservedStream = publicValueStream = null;
			} } }
		}

		/// <summary>
		/// Supprime cet objet. La clé de locking n'est pas utilisée, pour toute suppression, leur est équivalent.
		/// </summary>
		/// <param name="key">Clé de locking. Valeur nulle acceptée.</param>
		public virtual void Delete(object key)
		{
			Delete();
		}

		/// <summary>
		/// Vrai si cet objet a été supprimé
		/// </summary>
		protected bool deleted = false;
		/// <summary>
		/// Renvoi vrai si cet objet à été supprimé
		/// </summary>
		public virtual bool Deleted { get { return deleted; } }
		#endregion

		#region Implementation of IDatabaseCommon

		/// <summary>
		/// Renvoi vrai si cet élément a un parent comitable. Un élément parentless ne peut pas être ni comité ni commité.
		/// </summary>
		public virtual bool HaveParent { get { return !(LunaParent == null); } }

		/// <summary>
		/// Renvoi la base de donnée à laquelle appartient cet élément
		/// </summary>
		public virtual IDatabase ParentDatabase { get { return LunaDatabase; } }
		#endregion

		#region Implementation of IDataEntry

		/// <summary>
		/// Renvoi vrai si un mot de passe est nécessaire pour lire ce IDataField
		/// </summary>
		public virtual bool HavePassword
		{
			get
			{
				lock (this_lock)
				{
					/* Il est obligatoire d'ouvrir le Reserved stream car un mot de passe
					 * peut être appliqué dessus */
					Access_ReservedStream();
					// Only the reserved stream is asked whether a password is set. SetPassword
					// gives all three streams the same password.
					return privateReservedStream.HavePassword;
				}
			}
		}

		/// <summary>
		/// Définit le mot de passe utilisé pour lire cet objet.<br />
		/// Cette méthode stoppe toutes les opérations retournant des flux ou des copies de streams<br />
		/// (sauf bien sûr pour les flux qui sont déja accessibles). Les appels suivants à des méthodes<br />
		/// respectant ce critère de flux retourneront une exception ObjectClosed dans le cas où<br />
		/// aucun appel à une méthode de ce IDataField n'as été effectué avec un mot de passe<br />
		/// permetant d'accéder à ce IDataField.
		/// </summary>
		/// <param name="password">
		/// Mot de passe à définir. Ne peut pas être nul. Peut être une chaine vide, dans ce cas,<br />
		/// HavePassword renverra false.
		/// </param>
		public virtual void SetPassword(string password)
		{
			lock (this_lock)
			{
				// All three streams must be open before the password can be assigned to each of
				// them.
				Access_BlobStream();
				Access_ReservedStream();
				Access_ValueStream();
				privateBlobStream.Password = privateReservedStream.Password = privateValueStream.Password = password;
			}
		}

		/// <summary>
		/// Renvoi vrai si cet objet est vérouillé par une clé ou par le système de fichiers
		/// </summary>
		public virtual bool Locked { get { return false; } }

		/// <summary>
		/// Cette propriété ou le fait d'essayer de la lire ne sert à rien (ne déclenchera aucune exception)
		/// </summary>
		public virtual object LockObject { get { return null; } }

		/// <summary>
		/// Cette méthode n'est pas utilisée et ne lancera pas d'exception
		/// </summary>
		/// <param name="key">Ne contient aucune information utile</param>
		public virtual void Lock(object key) { }

		/// <summary>
		/// Cette méthode n'est pas utilisée et ne lancera pas d'exception
		/// </summary>
		/// <param name="key">Ne contient aucune information utile</param>
		public virtual void UnLock(object key) { }

		/// <summary>
		/// Renvoi toujours vrai
		/// </summary>
		/// <param name="key">Ne contient aucune information utile</param>
		public virtual bool SafeUnLock(object key) { return true; }

		/// <summary>
		/// Renvoi toujours vrai
		/// </summary>
		/// <param name="key">Ne contient aucune information utile</param>
		public virtual bool CanWrite(object key) { return true; }

		/// <summary>
		/// Renvoi vrai si la base de donnée associée à cette entrée est en lecture seule
		/// </summary>
		public virtual bool ReadOnly { get { return LunaDatabase.ReadOnly; } }

		/// <summary>
		/// Renvoi l'entrée parente à cette entité
		/// </summary>
		public virtual IDataEntry Parent { get { return LunaParent; } }
		#endregion

		#region Implementation of IDataField<string>
		/// <summary>
		/// Définit ou renvoi la valeur assignée à ce field directement.
		/// En interne : Utilisation le System.Text.Encoding.Unicode.GetString
		/// Ainsi que le System.Text.Encoding.Unicode.GetBytes pour la lecture.<br />
		/// Cette propriété est équivalente à getValue<string>
		/// </summary>
		public virtual string Value
		{
			get
			{
				return getValue<string>();
			}
			set
			{
				setValue<string>(value);
			}
		}

		/// <summary>
		/// Définit la nouvelle valeur de ce IDataField. methode cachée pour l'interopérabilité,
		/// l'utilisation de setValueObject est préférable
		/// </summary>
		/// <param name="key">Clé verrou. Doit être nulle.</param>
		/// <param name="newValue">La nouvelle valeur à affecter</param>
		public virtual void setValueKeyObject(object key, string newValue)
		{
			setValue<string>(newValue);
		}

		/// <summary>
		/// Méthode de définition de la valeur basée sur les génériques, indépendament due type<br />
		/// de la valeur de ce DataField. A utiliser à la place de setValue
		/// </summary>
		/// <param name="value">Valeur à affecter</param>
		/// <param name="value_type">Type de la valeur à affecter</param>
		public virtual void setValueObject(object value, Type value_type)
		{
			lock (this_lock)
			{
				// Picks the first public generic setValue with one parameter, which is
				// setValue<T>(T). The setValue<T>(DatabaseValueType<T>, T) overload has two
				// parameters, so it is not matched. Exceptions from the invoked method arrive
				// wrapped in a TargetInvocationException.
				System.Reflection.MethodInfo[] All = GetType().GetMethods();
				for (int i = 0; i < All.Length; i++)
				{
					if (All[i].Name == "setValue" && All[i].GetParameters().Length == 1 && All[i].IsGenericMethod)
					{
						System.Reflection.MethodInfo InGeneric = All[i].MakeGenericMethod(value_type);
						InGeneric.Invoke(this, new object[] { value });
						return;
					}
				}
				throw new InvalidOperationException("DataField.setValue failed");
			}
		}

		/// <summary>
		/// Code de lecture de valeur basée sur les génériques, indépendament due type<br />
		/// de la valeur de ce DataField. A utiliser à la place de getValue&lt;T&gt;
		/// </summary>
		/// <param name="value_type">Type des données à renvoyer</param>
		public virtual object getValueObject(Type value_type)
		{
			lock (this_lock)
			{
				// Picks the parameterless generic getValue<T>(), not the overloads that take a
				// type reader.
				System.Reflection.MethodInfo[] All = GetType().GetMethods();
				for (int i = 0; i < All.Length; i++)
				{
					if (All[i].Name == "getValue" && All[i].GetParameters().Length == 0 && All[i].IsGenericMethod)
					{
						System.Reflection.MethodInfo InGeneric = All[i].MakeGenericMethod(value_type);
						return InGeneric.Invoke(this, new object[0]);
					}
				}
				throw new InvalidOperationException("DataField.getValue failed");
			}
		}

		/// <summary>
		/// Définit la valeur de cet IDataField en utilisant des génériques. <br />
		/// Ceci demande que le type générique soit supporté. Dans le cas contraire, une exception ArgumentException sera levée
		/// </summary>
		/// <typeparam name="T">Type de la donnée</typeparam>
		/// <param name="value">Valeur à entrer</param>
		public virtual void setValue<T>(T value)
		{
			lock (this_lock)
			{
				// An unsupported T throws an ArgumentException here, before the stream is touched.
				// The null key is ignored further down.
				DatabaseValueType<T> Type = internalConstructValueTypeWr<T>();
				setValueKey<T>(null, Type, value);
			}
		}

		/// <summary>
		/// Édition de valeur avec clé de verrou
		/// </summary>
		/// <param name="key">Clé de verrou</param>
		/// <param name="value">Valeur générique insérée</param>
		/// <typeparam name="T">Type de la valeur</typeparam>
		public virtual void setValueKey<T>(object key, T value)
		{
			setValue<T>(value);
		}

		/// <summary>
		/// Construit une interface de lecture et d'écriture pour le flux de ce DataField
		/// </summary>
		/// <typeparam name="T">Type qui est censé être lu et écrit sur le flux</typeparam>
		/// <returns>Interface pour la lecture et l'écriture</returns>
		protected virtual DatabaseValueType<T> internalConstructValueTypeWr<T>()
		{
			lock (this_lock)
			{
				DatabaseValueType<T> Type = null;
				// Without a database, type descriptions come from the system-wide manager.
				if (ParentDatabase != null) Type = ParentDatabase.ValueTypesManager.GetTypeDescription<T>(); else Type = DatabaseValueTypeManager.SystemManager.GetTypeDescription<T>();
				if (Type == null) throw new ArgumentException(string.Format("Type non supporté : {0}", typeof(T).ToString()));
				return Type;
			}
		}

		/// <summary>
		/// Définit la valeur de cette entrée de donnée en utilisant une interface de lecture et d'écriture<br />
		/// pour le type de cette valeur. Ceci ne nécessite pas que le type soit supporté.
		/// </summary>
		/// <typeparam name="T">Type de la valeur à entrer</typeparam>
		/// <param name="TypeWriter">Interface de lecture et d'écriture</param>
		/// <param name="value">Valeur à entrer</param>
		public virtual void setValue<T>(DatabaseValueType<T> TypeWriter, T value)
		{
			lock (this_lock)
			{
				// Truncate, then write from position 0, so no bytes from an older and longer value
				// remain. For example, a 10-byte value replaced by a 4-byte one leaves a length of
				// 4, not 10.
				ValueStream.SetLength(0);
				ValueStream.Position = 0;
				TypeWriter.ToStream(ValueStream, value);
				RaiseOnValueChanged();
			}
		}

		/// <summary>
		/// Définit la valeur à l'aide d'une interface d'écriture et d'une clé de verrou. Cette implémentation<br />
		/// ne supporte pas de clé de verrou pour la base de donnée en formation
		/// </summary>
		/// <typeparam name="T">Type de la valeur à entrer</typeparam>
		/// <param name="key">Clé de verrou. Doit être nulle dans la base de donnée en formation.</param>
		/// <param name="TypeWriter">Interface de lecture et d'écriture pour le type de la valeur</param>
		/// <param name="value">Valeur à définir</param>
		public virtual void setValueKey<T>(object key, DatabaseValueType<T> TypeWriter, T value)
		{
			setValue<T>(TypeWriter, value);
		}

		/// <summary>
		/// Lecture de la valeur en utilisant des types génériques. Si la valeur est nulle, la valeur par défaut du type demandé est renvoyée
		/// </summary>
		/// <typeparam name="T">Type de la valeur à renvoyer</typeparam>
		/// <returns>La déserialisation de la valeur, ou la valeur par défaut du type si le champ est vide</returns>
		public virtual T getValue<T>()
		{
			return getValueDefault<T>(default(T));
		}

		/// <summary>
		/// Lecture de la valeur en utilisant des types génériques. Si la valeur est nulle, la valeur defaultValue est renvoyée
		/// </summary>
		/// <typeparam name="T">Type de la valeur à renvoyer</typeparam>
		/// <param name="defaultValue">Valeur à renvoyer en cas de valeur nulle</param>
		/// <returns>La déserialisation de la valeur, ou defaultValue si le champ est vide</returns>
		public virtual T getValueDefault<T>(T defaultValue)
		{
			lock (this_lock)
			{
				// An empty stream counts as null. A value serialized to zero bytes reads back as
				// defaultValue.
				if (IsNullValue) return defaultValue;
				DatabaseValueType<T> Type = null;
				if (ParentDatabase != null) Type = ParentDatabase.ValueTypesManager.GetTypeDescription<T>(); else Type = DatabaseValueTypeManager.SystemManager.GetTypeDescription<T>();
				if (Type == null) throw new ArgumentException(string.Format("Type non supporté : {0}", typeof(T).FullName));
				return getValue<T>(Type, defaultValue);
			}
		}

		/// <summary>
		/// Renvoi la valeur du field correctement typée après déserialisation. Avec le type de base string (Value)
		/// utilise le System.Text.Encoding.Unicode.GetString pour encoder les bytes.<br />
		/// En interne : Cette méthode capture ValueStream.Position indépendamment des exceptions.
		/// </summary>
		/// <typeparam name="T">Type de la valeur à renvoyer</typeparam>
		/// <param name="TypeReader">Interface de lecture de ce type</param>
		/// <returns>Valeur désérialisée</returns>
		public virtual T getValue<T>(DatabaseValueType<T> TypeReader)
		{
			return getValue<T>(TypeReader, default(T));
		}

		/// <summary>
		/// Renvoi la valeur du field correctement typée après déserialisation. Avec le type de base string (Value)
		/// utilise le System.Text.Encoding.Unicode.GetString pour encoder les bytes.<br />
		/// En interne : Cette méthode capture ValueStream.Position indépendamment des exceptions.
		/// </summary>
		/// <typeparam name="T">Type de la valeur à renvoyer</typeparam>
		/// <param name="TypeReader">Interface de lecture de ce type</param>
		/// <param name="defaultValue">Valeur par défaut à renvoyer</param>
		/// <returns>Valeur désérialisée</returns>
		public virtual T getValue<T>(DatabaseValueType<T> TypeReader, T defaultValue)
		{
			lock (this_lock)
			{
				if (IsNullValue) return defaultValue;
				// The caller's position is saved and restored in finally. Code that holds
				// ValueStream keeps its place even when FromStream throws.
				long Position = ValueStream.Position;
				ValueStream.Position = 0;
				try
				{
					return TypeReader.FromStream(ValueStream);
				}
				finally
				{
					ValueStream.Position = Position;
				}
			}
		}

		/// <summary>
		/// Renvoi le flux associé à la valeur de ce field. ATTENTION: Les modifications faites directement sur ce flux
		/// ne se reportent pas sur la propriété Value, seuls la void setValue&lt;T&gt; peut être tenue
		/// comme changeant les flux en interne.
		/// </summary>
		public virtual IStreamObject ValueStream { get { Access_ValueStream(); return publicValueStream; } }
		/// <summary>
		/// Méthode de lecture du flux de la valeur avec clé de verrou
		/// </summary>
		/// <param name="key">Clé de verrou</param>
		/// <returns>Flux</returns>
		public virtual IStreamObject getValueStream(object key) { return ValueStream; }

		/// <summary>
		/// Propriété de gestion de l'algorithme de compression du flux de Value
		/// </summary>
		public virtual CompressionMethod ValueStreamCompressionMethod
		{
			get
			{
				Access_ValueStream();
				return privateValueStream.DataCompressionMethod;
			}
			set
			{
				Access_ValueStream();
				privateValueStream.DataCompressionMethod = value;
			}
		}

		/// <summary>
		/// Renvoi la longeur en bytes du flux de la valeur de ce IDataField
		/// </summary>
		public virtual long ValueStreamLength { get { return ValueStream.Length; } }

		/// <summary>
		/// Renvoi vrai si le flux est nul
		/// </summary>
		public virtual bool IsNullValue { get { return ValueStreamLength <= 0; } }
		#endregion

		#region Implementation of IDataField<string>
		/// <summary>
		/// Définit ou renvoi la valeur assignée à ce field directement.
		/// En interne : Utilisation le System.Text.Encoding.Unicode.GetString
		/// Ainsi que le System.Text.Encoding.Unicode.GetBytes pour la lecture.<br />
		/// Cette propriété est équivalente à getValue<string>
		/// </summary>
		public virtual string Reserved
		{
			get
			{
				return getReserved<string>();
			}
			set
			{
				setReserved<string>(value);
			}
		}

		/// <summary>
		/// Définit la valeur de cet IDataField en utilisant des génériques. <br />
		/// Ceci demande que le type générique soit supporté. Dans le cas contraire, une exception ArgumentException sera levée
		/// </summary>
		/// <typeparam name="T">Type de la donnée</typeparam>
		/// <param name="value">Valeur à entrer</param>
		public virtual void setReserved<T>(T value)
		{
			lock (this_lock)
			{
				DatabaseValueType<T> Type = internalConstructValueTypeWr<T>();
				setReservedKey<T>(null, Type, value);
			}
		}

		/// <summary>
		/// Édition de valeur avec clé de verrou
		/// </summary>
		/// <param name="key">Clé de verrou</param>
		/// <param name="value">Valeur générique insérée</param>
		/// <typeparam name="T">Type de la valeur</typeparam>
		public virtual void setReservedKey<T>(object key, T value)
		{
			setReserved<T>(value);
		}

		/// <summary>
		/// Après le calle de cette méthode, cette instance de DataField reflétera les changements de Reserved<br />
		/// via l'appel de la méthode getReserved.
		/// </summary>
		/// <param name="key">Clé de verrou</param>
		/// <param name="value">La nouvelle valeur d'utilisation indéterminé</param>
		public virtual void setReservedKeyObject(object key, string value)
		{
			setReservedKey<string>(key, value);
		}

		/// <summary>
		/// Définit la valeur de cette entrée de donnée en utilisant une interface de lecture et d'écriture<br />
		/// pour le type de cette valeur. Ceci ne nécessite pas que le type soit supporté.
		/// </summary>
		/// <typeparam name="T">Type de la valeur à entrer</typeparam>
		/// <param name="TypeWriter">Interface de lecture et d'écriture</param>
		/// <param name="value">Valeur à entrer</param>
		public virtual void setReserved<T>(DatabaseValueType<T> TypeWriter, T value)
		{
			lock (this_lock)
			{
				// Same truncate-then-write rule as the value stream, so no bytes from an older
				// value remain.
				ReservedStream.SetLength(0);
				ReservedStream.Position = 0;
				TypeWriter.ToStream(ReservedStream, value);
				RaiseOnReservedChanged();
			}
		}

		/// <summary>
		/// Définit la valeur à l'aide d'une interface d'écriture et d'une clé de verrou. Cette implémentation<br />
		/// ne supporte pas de clé de verrou pour la base de donnée en formation
		/// </summary>
		/// <typeparam name="T">Type de la valeur à entrer</typeparam>
		/// <param name="key">Clé de verrou. Doit être nulle dans la base de donnée en formation.</param>
		/// <param name="TypeWriter">Interface de lecture et d'écriture pour le type de la valeur</param>
		/// <param name="value">Valeur à définir</param>
		public virtual void setReservedKey<T>(object key, DatabaseValueType<T> TypeWriter, T value)
		{
			setReserved<T>(TypeWriter, value);
		}

		/// <summary>
		/// Lecture de la valeur en utilisant des types génériques. Si la valeur est nulle, la valeur par défaut du type demandé est renvoyée
		/// </summary>
		/// <typeparam name="T">Type de la valeur à renvoyer</typeparam>
		/// <returns>La déserialisation de la valeur, ou la valeur par défaut du type si le champ est vide</returns>
		public virtual T getReserved<T>()
		{
			return getReservedDefault<T>(default(T));
		}

		/// <summary>
		/// Lecture de la valeur en utilisant des types génériques. Si la valeur est nulle, la valeur defaultValue est renvoyée
		/// </summary>
		/// <typeparam name="T">Type de la valeur à renvoyer</typeparam>
		/// <param name="defaultValue">Valeur à renvoyer en cas de valeur nulle</param>
		/// <returns>La déserialisation de la valeur, ou defaultValue si le champ est vide</returns>
		public virtual T getReservedDefault<T>(T defaultValue)
		{
			lock (this_lock)
			{
				// An empty reserved stream counts as null and returns defaultValue.
				if (IsNullReserved) return defaultValue;
				DatabaseValueType<T> Type = null;
				if (ParentDatabase != null) Type = ParentDatabase.ValueTypesManager.GetTypeDescription<T>(); else Type = DatabaseValueTypeManager.SystemManager.GetTypeDescription<T>();
				if (Type == null) throw new ArgumentException(string.Format("Type non supporté : {0}", typeof(T).FullName));
				return getReserved<T>(Type, defaultValue);
			}
		}

		/// <summary>
		/// Renvoi la valeur du field correctement typée après déserialisation. Avec le type de base string (Value)
		/// utilise le System.Text.Encoding.Unicode.GetString pour encoder les bytes.<br />
		/// En interne : Cette méthode capture ReservedStream.Position indépendamment des exceptions.
		/// </summary>
		/// <typeparam name="T">Type de la valeur à renvoyer</typeparam>
		/// <param name="TypeReader">Interface de lecture de ce type</param>
		/// <returns>Valeur désérialisée</returns>
		public virtual T getReserved<T>(DatabaseValueType<T> TypeReader)
		{
			return getReserved<T>(TypeReader, default(T));
		}

		/// <summary>
		/// Renvoi la valeur du field correctement typée après déserialisation. Avec le type de base string (Value)
		/// utilise le System.Text.Encoding.Unicode.GetString pour encoder les bytes.<br />
		/// En interne : Cette méthode capture ReservedStream.Position indépendamment des exceptions.
		/// </summary>
		/// <typeparam name="T">Type de la valeur à renvoyer</typeparam>
		/// <param name="TypeReader">Interface de lecture de ce type</param>
		/// <param name="defaultValue">Valeur par défaut à renvoyer</param>
		/// <returns>Valeur désérialisée</returns>
		public virtual T getReserved<T>(DatabaseValueType<T> TypeReader, T defaultValue)
		{
			lock (this_lock)
			{
				if (IsNullReserved) return defaultValue;
				// The position is saved and restored in finally, so direct users of ReservedStream
				// keep their place.
				long Position = ReservedStream.Position;
				ReservedStream.Position = 0;
				try
				{
					return TypeReader.FromStream(ReservedStream);
				}
				finally
				{
					ReservedStream.Position = Position;
				}
			}
		}

		/// <summary>
		/// Renvoi le flux associé à la valeur de ce field. ATTENTION: Les modifications faites directement sur ce flux
		/// ne se reportent pas sur la propriété Value, seuls la void setValue&lt;T&gt; peut être tenue
		/// comme changeant les flux en interne.
		/// </summary>
		public virtual IStreamObject ReservedStream { get { Access_ReservedStream(); return publicReservedStream; } }
		/// <summary>
		/// Méthode de lecture du flux de la valeur avec clé de verrou
		/// </summary>
		/// <param name="key">Clé de verrou</param>
		/// <returns>Flux</returns>
		public virtual IStreamObject getReservedStream(object key) { return ReservedStream; }

		/// <summary>
		/// Propriété de gestion de l'algorithme de compression du flux de Value
		/// </summary>
		public virtual CompressionMethod ReservedStreamCompressionMethod
		{
			get
			{
				Access_ReservedStream();
				return privateReservedStream.DataCompressionMethod;
			}
			set
			{
				Access_ReservedStream();
				privateReservedStream.DataCompressionMethod = value;
			}
		}

		/// <summary>
		/// Renvoi la longeur en bytes du flux de la valeur de ce IDataField
		/// </summary>
		public virtual long ReservedStreamLength { get { return ReservedStream.Length; } }

		/// <summary>
		/// Renvoi vrai si le flux est nul
		/// </summary>
		public virtual bool IsNullReserved { get { return ReservedStreamLength <= 0; } }
		#endregion

		#region Implementation of IDataField<IStreamObject>

		/// <summary>
		/// Renvoi le flux associé à la valeur de ce field. ATTENTION: Les modifications faites directement sur ce flux
		/// ne se reportent pas sur la propriété Value, seuls la void setValue&lt;T&gt; peut être tenue
		/// comme changeant les flux en interne.
		/// </summary>
		public virtual IStreamObject BlobStream { get { Access_BlobStream(); return publicBlobStream; } }
		/// <summary>
		/// Méthode de lecture du flux de la valeur avec clé de verrou
		/// </summary>
		/// <param name="key">Clé de verrou</param>
		/// <returns>Flux</returns>
		public virtual IStreamObject getBlobStream(object key) { return BlobStream; }

		/// <summary>
		/// Propriété de gestion de l'algorithme de compression du flux de Value
		/// </summary>
		public virtual CompressionMethod BlobStreamCompressionMethod
		{
			get
			{
				Access_BlobStream();
				return privateBlobStream.DataCompressionMethod;
			}
			set
			{
				Access_BlobStream();
				privateBlobStream.DataCompressionMethod = value;
			}
		}

		/// <summary>
		/// Renvoi la longeur en bytes du flux de la valeur de ce IDataField
		/// </summary>
		public virtual long BlobStreamLength { get { return BlobStream.Length; } }

		/// <summary>
		/// Renvoi vrai si le flux est nul
		/// </summary>
		public virtual bool IsNullBlob { get { return BlobStreamLength <= 0; } }
		#endregion

		/// <summary>
		/// Se produit lorsque la valeur a changé. Valeur émise en interne par RaiseOnValueChanged
		/// </summary>
		public event EventHandler OnValueChanged;
		/// <summary>
		/// Se produit lorsque la valeur d'usage indéterminé à changé. Valeur émise en interne par RaiseOnReservedChanged
		/// </summary>
		public event EventHandler OnReservedChanged;
		/// <summary>
		/// Lève l'évènement OnValueChanged. Méthode multithread safe
		/// </summary>
		protected virtual void RaiseOnValueChanged()
		{
			if (OnValueChanged != null) OnValueChanged(this, EventArgs.Empty);
		}
		/// <summary>
		/// Lève l'évènement OnReservedChanged. Méthode multithread safe
		/// </summary>
		protected virtual void RaiseOnReservedChanged()
		{
			if (OnReservedChanged != null) OnReservedChanged(this, EventArgs.Empty);
		}
	}
}
