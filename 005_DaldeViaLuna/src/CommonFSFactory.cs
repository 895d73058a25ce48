using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;

using DaldeVia.Luna.CommonFS;
using DaldeVia.Luna.CommonFS.Factories;

using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.BaseTypes;

namespace DaldeVia.Luna
{
	/// <summary>
	/// L'utilitaire central d'ouverture de système de fichier.
	/// </summary>
	public class CommonFSFactory
	{
		/// <summary>
		/// The single shared instance. It is created once by the static constructor and comes with
		/// the two default format handlers already registered.
		/// </summary>
		private static CommonFSFactory current;
		private Dictionary<Guid, IFSFactory> registeredFactories;
		static CommonFSFactory()
		{
			
			Current = new CommonFSFactory();
		}

		public static CommonFSFactory Current
		{
			get { return current; }
			private set
			{
				current = value;
			}
		}

		protected object registeredFSLock = new object();
		private CommonFSFactory()
		{
			RegisteredFactories = new Dictionary<Guid, IFSFactory>();

			//Register default implementation
			RegisterFSFactory(new FactoryRorqualFS());
			RegisterFSFactory(new FactoryMoonFS());
		}

		protected virtual Dictionary<Guid, IFSFactory> RegisteredFactories
		{
			get { return registeredFactories; }
			set { registeredFactories = value; }
		}

		#region GetFactory & Registration
		/// <summary>
		/// Returned un facotry déclarant supporté le GUID de type passé en paramètre
		/// </summary>
		/// <param name="factoryGuid">Le guid de type (CommonFSHeader.FSFactionGuid)</param>
		/// <returns></returns>
		public virtual IFSFactory GetFSFactory(Guid factoryGuid)
		{
			lock (registeredFSLock)
			{
				// Throws KeyNotFoundException for an unregistered GUID. Use TryGetFSFactory when a
				// missing handler is an expected outcome.
				return RegisteredFactories[factoryGuid];
			}
		}

		/// <summary>
		/// Returns true si un factory déclarant supporté le GUID de type passé en paramètre
		/// </summary>
		/// <param name="factoryGuid">Le guid de type (CommonFSHeader.FSFactionGuid)</param>
		/// <returns></returns>
		public virtual bool TryGetFSFactory(Guid factoryGuid, out IFSFactory factory)
		{
			lock (registeredFSLock)
			{
				return RegisteredFactories.TryGetValue(factoryGuid, out factory);
			}
		}

		/// <summary>
		/// Donne le statut d'enregistrement d'un factory
		/// </summary>
		/// <param name="factoryGuid">Le guid de type (CommonFSHeader.FSFactionGuid)</param>
		/// <returns></returns>
		public virtual bool IsRegisteredFSFactory(Guid factoryGuid)
		{
			lock (registeredFSLock)
			{
				return RegisteredFactories.ContainsKey(factoryGuid);
			}
			
		}

		/// <summary>
		/// Inscrit un factory dans le registre
		/// </summary>
		/// <param name="factory"></param>
		public virtual void RegisterFSFactory(IFSFactory factory)
		{
			if (factory == null)
			{
				throw new ArgumentNullException("factory");
			}
			lock(registeredFSLock)
			{
				// Registering a GUID that is already present replaces the earlier handler. It does
				// not throw.
				RegisteredFactories[factory.FactoryGuid] = factory;
			}
		}

		/// <summary>
		/// Désinscrit un factory dans le registre
		/// </summary>
		/// <param name="factory"></param>
		public virtual void UnRegisterFSFactory(IFSFactory factory)
		{
			lock (registeredFSLock)
			{
				RegisteredFactories.Remove(factory.FactoryGuid);
			}		
		}

		/// <summary>
		/// Vide le registre
		/// </summary>
		public virtual void ClearFSFactories()
		{
			lock (registeredFSLock)
			{
				RegisteredFactories.Clear();
			
			}
		}

		/// <summary>
		/// Supported guid factories
		/// </summary>
		public virtual Guid[] SupportedFactories
		{
			get
			{
				Guid[] result;
				lock (registeredFSLock)
				{
					// The keys are copied while the lock is held. Callers get a snapshot they can
					// enumerate while others register or unregister handlers.
					result = new Guid[RegisteredFactories.Count];
					RegisteredFactories.Keys.CopyTo(result, 0);
					return result;
				
				}
			}
		}


		#endregion

		#region Reader

		/// <summary>
		/// Teste si le fichier est un fichier de type 
		/// </summary>
		/// <param name="fileName"></param>
		/// <returns></returns>
		public virtual bool CanOpen(string fileName)
		{
			using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			{
				return CanOpen(fs);
			}
		}

		public virtual bool CanOpen(Stream fs)
		{
			return CanOpen((IDSBasicStream)new CLRStreamWrapper(fs));
		}
		public virtual bool CanOpen(IDSBasicStream fs)
		{
			if (fs == null)
			{
				throw new ArgumentNullException("fs");
			}
			// A stream shorter than a header is rejected before any read, so a partial buffer is
			// never parsed as a header.
			if (fs.Length < CommonFSHeader.HeaderSize)
			{
				return false;
			}

			// Reads from the stream's current position and leaves the stream advanced. Callers
			// that reuse the stream must seek back afterwards.
			CommonFSHeader head = ReadHeaderFromStream(fs);
			
			if (!head.ValidCommonHeader)
			{
				return false;
			}

			//La connaissance du guid est nécessaire
			if (head.Header.fsInformationHeader.fsFactoryGuid == Guid.Empty)
			{
				return false;
			}

			IFSFactory factory;
			if (!TryGetFSFactory(head.Header.fsInformationHeader.fsFactoryGuid, out factory))
			{
				return false;
			}

			// Recognising the header is not enough; the registered handler has the final say on
			// whether it can load it.
			return factory.CanLoad(head);
		
		}

		/// <summary>
		/// Reads HeaderSize bytes from the current position and does not seek first. The caller
		/// places the stream at the header.
		/// </summary>
		protected virtual CommonFSHeader ReadHeaderFromStream(IDSBasicStream fs)
		{
			byte[] buffer = new byte[CommonFSHeader.HeaderSize];
			fs.Read(buffer, 0, buffer.Length);
			return new CommonFSHeader(buffer);
		}


		#endregion

		#region Write

		/// <summary>
		/// Ouvre ou génère le système de fichier de la source en fonction des compatibilités connues. Le stream source _doit_ être seekable.
		/// Le flux source est marqué comme invalide après cette opération et ne _doit plus_ être utilisé par le code appelant
		/// </summary>
		/// <param name="compatibilityFactory"></param>
		/// <param name="defaultCreationFactory"></param>
		/// <param name="fileName"></param>
		/// <returns></returns>
		public virtual ICommonFS GenerateFS(Guid compatibilityFactory, Guid defaultCreationFactory, string fileName)
		{
			return GenerateFS(compatibilityFactory, defaultCreationFactory, fileName, true);
		
		}

		/// <summary>
		/// Ouvre ou génère le système de fichier de la source en fonction des compatibilités connues. Le stream source _doit_ être seekable.
		/// Le flux source est marqué comme invalide après cette opération et ne _doit plus_ être utilisé par le code appelant
		/// </summary>
		/// <param name="compatibilityFactory"></param>
		/// <param name="defaultCreationFactory"></param>
		/// <param name="fileName"></param>
		/// <param name="createIfNotExists"></param>
		/// <returns></returns>
		public virtual ICommonFS GenerateFS(Guid compatibilityFactory, Guid defaultCreationFactory, string fileName, bool createIfNotExists)
		{
			FileInfo fi = new FileInfo(fileName);
			
			if (fi.Exists)
			{
				// An existing file is opened, never recreated. It is opened read-only exactly when
				// the file carries the ReadOnly attribute.
				return GenerateFS(compatibilityFactory, defaultCreationFactory, fileName, false, (fi.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly, false);
			}
			else
			{
				if (!createIfNotExists)
				{
					throw new FileNotFoundException(fi.FullName);
				}
				else
				{
					return GenerateFS(compatibilityFactory, defaultCreationFactory, fileName, true, false, true);
				}
			
			}
		}

		/// <summary>
		/// Ouvre ou génère le système de fichier de la source en fonction des compatibilités connues. Le stream source _doit_ être seekable.
		/// Le flux source est marqué comme invalide après cette opération et ne _doit plus_ être utilisé par le code appelant
		/// </summary>
		/// <param name="compatibilityFactory"></param>
		/// <param name="defaultCreationFactory"></param>
		/// <param name="fileName"></param>
		/// <param name="createIfNotExists"></param>
		/// <param name="readOnly">Prise en compte si fichier existant seulement</param>
		/// <param name="forceCreate">Prise en compte si fichier existant seulement</param>
		/// <returns></returns>
		public virtual ICommonFS GenerateFS(Guid compatibilityFactory, Guid defaultCreationFactory, string fileName, bool createIfNotExists, bool readOnly, bool forceCreate)
		{
			if (String.IsNullOrEmpty(fileName))
			{
				throw new ArgumentNullException("fileName");

			}
			// Truncating a file needs write access, so these two flags cannot both be set.
			if (forceCreate && readOnly)
			{
				throw new ArgumentException("forceCreate et readOnly ne peuvent pas être true en même temps");
			}
			FileStream fs;
			if (!File.Exists(fileName))
			{
				if (!createIfNotExists)
				{
					throw new FileNotFoundException(fileName);
				}
				else if(readOnly)
				{
					throw new ArgumentException(String.Format("Le fichier {0} n'existe pas mais ne peut pas être crée car ReadOnly vaut true", fileName));
				}
				else
				{
					// The creation handler is validated before the FileStream is created. A bad
					// GUID therefore fails without leaving an empty file on disk.
					if (defaultCreationFactory == Guid.Empty)
					{
						throw new ArgumentNullException("defaultCreationFactory");
					}
					if (!IsRegisteredFSFactory(defaultCreationFactory))
					{
						throw new NotSupportedFactoryGuidException("defaultFactoryGuid est inconnu"){FactoryGuid = defaultCreationFactory};

					}
					fs = new FileStream(fileName, FileMode.Create);
					// The new file is empty, so the stream overload takes its creation branch and
					// no compatibility handler is needed. Passing true hands ownership of the
					// FileStream to the returned file system.
					return GenerateFS(Guid.Empty, defaultCreationFactory, new CLRStreamWrapper(fs), false, true);
				
				}
			}
			else //Le fichier existe
			{
				// forceCreate truncates the file to zero length below. The stream overload then
				// takes its creation branch, which needs a creation handler.
				if (forceCreate)
				{
					if (defaultCreationFactory == Guid.Empty)
					{
						throw new ArgumentNullException("defaultCreationFactory");
					}
					if (!IsRegisteredFSFactory(defaultCreationFactory))
					{
						throw new NotSupportedFactoryGuidException("defaultFactoryGuid est inconnu"){FactoryGuid = defaultCreationFactory};
					}
				
				}

				fs = null;
				try
				{
					fs = new FileStream(fileName, (readOnly) ? FileMode.Open : FileMode.OpenOrCreate, (readOnly) ? FileAccess.Read : FileAccess.ReadWrite);
					if (forceCreate)
					{
						fs.SetLength(0);
						fs.Position = 0;
					}

					return GenerateFS(compatibilityFactory, defaultCreationFactory, new CLRStreamWrapper(fs), readOnly, true);
				}
				catch (Exception ex)
				{
					// Until the stream overload returns, the FileStream belongs to this method, so
					// it is closed here on any failure before rethrowing.
					try
					{
						fs.Close();
					
					}
					catch{}
					throw ex;
				}
			}
			
		}

		
		/// <summary>
		/// Ouvre ou génère le système de fichier de la source en fonction des compatibilités connues
		/// </summary>
		/// <param name="compatibilityFactory"></param>
		/// <param name="defaultCreationFactory"></param>
		/// <param name="stream"></param>
		/// <returns></returns>
		public virtual ICommonFS GenerateFS(Guid compatibilityFactory, Guid defaultCreationFactory, IDSBasicStream stream)
		{
			if (stream == null)
			{
				throw new ArgumentNullException("stream");
			}
			// Without an explicit flag, a non-writable stream is opened read-only.
			return GenerateFS(compatibilityFactory, defaultCreationFactory, stream, !stream.CanWrite);
		
		}
		/// <summary>
		/// Ouvre ou génère le système de fichier de la source en fonction des compatibilités connues
		/// </summary>
		/// <param name="compatibilityFactory"></param>
		/// <param name="defaultCreationFactory"></param>
		/// <param name="stream"></param>
		/// <param name="readOnly">Seulement pris en compte si le flux a de la data</param>
		/// <returns></returns>
		public virtual ICommonFS GenerateFS(Guid compatibilityFactory, Guid defaultCreationFactory, IDSBasicStream stream, bool readOnly)
		{
			return GenerateFS(compatibilityFactory, defaultCreationFactory, stream, readOnly, false);
		
		}
		

		/// <summary>
		/// Ouvre ou génère le système de fichier de la source en fonction des compatibilités connues. Le stream source _doit_ être seekable.
		/// Le flux source est marqué comme invalide après cette opération et ne _doit plus_ être utilisé par le code appelant
		/// </summary>
		/// <param name="compatibilityFactory"></param>
		/// <param name="defaultCreationFactory"></param>
		/// <param name="stream"></param>
		/// <param name="readOnly">Seulement pris en compte si le flux a de la data</param>
		/// <param name="closeStreamOnClose">si true, on ferme le stream source</param>
		/// <returns></returns>
		public virtual ICommonFS GenerateFS(Guid compatibilityFactory, Guid defaultCreationFactory, IDSBasicStream stream, bool readOnly, bool closeStreamOnClose)
		{
			if (stream == null)
			{
				throw new ArgumentNullException("stream");
			}

			// The header always sits at offset 0, whatever position the caller left the stream at.
			stream.Position = 0;
			IFSFactory factory;
			
			CommonFSHeader head;
			CommonFSStream csstream;
			ICommonFS result;
			CommonFSStreamEmbedded result2;


			// An empty stream can only be initialised with a new header, and that needs write
			// access and a creation handler.
			if (stream.Length < 1)
			{
				if (readOnly)
				{
					throw new InvalidDataException("Aucune donnée");
				}

				if (defaultCreationFactory == Guid.Empty)
				{
					throw new ArgumentNullException("defaultCreationFactory");
				}
				
				if (!TryGetFSFactory(defaultCreationFactory, out factory))
				{
					throw new NotSupportedFactoryGuidException("defaultCreationFactory n'est pas supporté") { FactoryGuid = defaultCreationFactory };

				}
				
				head = new CommonFSHeader();
				factory.GenerateHeader(head);

				// Creating the wrapper extends the stream to cover the header and reserved area.
				// The header is then written before Construct runs, so the handler finds it
				// already on disk.
				csstream = new CommonFSStream(stream, head, closeStreamOnClose);
				csstream.FlushHeader();
				result = factory.Construct(head, csstream, readOnly, closeStreamOnClose);
				result2 = new CommonFSStreamEmbedded(csstream, result);

			}
			else
			{
				if (CanOpen(stream))
				{
					// CanOpen moved the stream past the header, so it is rewound before the header
					// is read again.
					stream.Position = 0;
					head = ReadHeaderFromStream(stream);
					
					// CanOpen has just confirmed this GUID is registered.
					factory = GetFSFactory(head.Header.fsInformationHeader.fsFactoryGuid);
					csstream = new CommonFSStream(stream, head, closeStreamOnClose);
					result = factory.Construct(head, csstream, readOnly, closeStreamOnClose);
					result2 = new CommonFSStreamEmbedded(csstream, result);
					
				}
				else
				{
					// Unrecognised data goes to the compatibility handler as the raw stream at
					// offset 0. The result is returned as built and is not wrapped in
					// CommonFSStreamEmbedded.
					stream.Position = 0;
					if (compatibilityFactory == Guid.Empty)
					{
						throw new InvalidDataException("Les données du flux ne sont pas supportées et aucun factory de compatibilité n'a été spécifié");
					}
					if (!TryGetFSFactory(compatibilityFactory, out factory))
					{
						throw new NotSupportedFactoryGuidException("compatibilityFactory n'est pas supporté") { FactoryGuid = compatibilityFactory };

					}

					return factory.CompatibilityConstruct(stream, readOnly, closeStreamOnClose);
				}
			
			}

			return result2;
		

		}

		#endregion
		
	}
}
