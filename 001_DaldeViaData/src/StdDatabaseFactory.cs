using System;
using System.IO;
using DaldeVia.Data.Buffer;
using DaldeVia.Data.DataSources;
using DaldeVia.Data.Utils.BaseObjects;
using DaldeVia.Data.IO;

namespace DaldeVia.Data
{
    /// <summary>
    /// A utiliser en remplacement de RealDatabase,
    /// Dont le but est d'apporter des facilités de création de base de données et de gérer les composants techniques
    /// sous jacents a creation de base de données(source de donnés, gestionnaire de buffer...);
    /// </summary>
    [Obsolete("Cette classe a été rendue obsolete par LunaDatabaseFactory")]    
    public class StdDatabaseFactory : MarshalByRefObject, IDatabaseFactory
    {
        /// <summary>
        /// Single shared instance returned by Factory, created by the static initializer.
        /// </summary>
        static IDatabaseFactory defaultFact = new StdDatabaseFactory();
           
        public static IDatabaseFactory Factory
        {
            get
            {
                return defaultFact;
            }
        }

        /// <summary>
        /// Creation d'une base en memoire a partir du buffer par defaut.
        /// </summary>
        /// <returns></returns>
        public virtual IDatabase Create()
        {
            return Create(false);
        }

        /// <summary>
        /// Creation d'une base en memoire a partir du buffer par defaut.
        /// </summary>
        /// <returns></returns>
        public virtual IDatabase Create(bool DBReadOnly)
        {
            // In-memory store over IOBuffer.DefaultBuffer.
            BinaryDataSource S = new BinaryDataSource(new DataPtr(IOBuffer.DefaultBuffer),true);
            return Load(S, DBReadOnly);
        }

        /// <summary>
        /// Creation d'une base en fichier
        /// </summary>
        public virtual IDatabase Create(String FileName)
        {
           return Create( FileName , false );
        }

        /// <summary>
        /// Creation d'une base en fichier
        /// </summary>
        /// <param name="FileName">Nom du fichier</param>
        /// <param name="ForceCreateNew">Si vrai l'eventuel fichier existant est vidé !!</param>
        public virtual IDatabase Create(String FileName, bool ForceCreateNew)
        {
            // ForceCreateNew truncates an existing file. FileShare.Read lets others read but not
            // write while this store is open. A non-empty file is loaded with ReadWriteLock, and
            // an empty one becomes a new store that owns the stream.
            System.IO.FileStream FS =
                    new FileStream(FileName, ForceCreateNew ? 
                        FileMode.Create : FileMode.OpenOrCreate, 
                        FileAccess.ReadWrite, FileShare.Read);
            try
            {
                if (FS.Length > 0)
                    return LoadStream(
                            new StreamCounterOverrider(FS), 
                            DatabaseOpenFileMode.ReadWriteLock, true);
                else return Create(new StreamCounterOverrider(FS), true);
            }
            catch (Exception e)
            {
                // The stream is closed only on failure. On success the store owns it.
                FS.Close();
                throw new DSDataBaseException("Load Error", e);
            }
        }

        /// <summary>
        /// Creation d'une base depuis un flux externe
        /// </summary>
        public virtual IDatabase Create(IStreamObject Target)
        {
            return Create(Target, false);
        }

        /// <summary>
        /// Creation d'une base depuis un flux externe
        /// </summary>
        public virtual IDatabase Create(IStreamObject Target, bool CloseOnFinish)
        {
            // UncloseableStream keeps the caller's stream open when the store closes.
            if (!CloseOnFinish) Target = new UncloseableStream(Target);

            BinaryDataSource S = new BinaryDataSource(Target, true);
            return Load(S);
        }

        /// <summary>
        /// Retourne une base de donnée en clonant le contenu d'une autre(en memoire).
        /// </summary>
        /// <param name="source">Base d'origine</param>
        /// <param name="DBReadOnly"> si la nouvelle base renvoyé doit etre en lecture seule</param>
        /// <returns></returns>
        public virtual IDatabase CreateFrom(IDatabase source, bool DBReadOnly)
        {
            IDatabase Result = Create();
            DatabaseUtils.Merge(source, Result, true, true, true, true, true, false);
            // Read-only is applied after the merge, since the merge writes into Result.
            if (DBReadOnly) Result.SetReadOnly();
            return Result;
        }

        public virtual IDatabase LoadStream(IStreamObject Source, DatabaseOpenFileMode openMode, bool closeSourceOnFinish, 
            bool DBReadOnly)
        {
            System.ArgumentsHelper.CheckNullArg(Source, "Source");
            if (!closeSourceOnFinish) Source = new UncloseableStream(Source);

            BinaryDataSource S = null;

            // All modes build the same source. Only ReadComplete calls CloseExternalSource, and
            // unknown modes fall under ReadOnly.
            switch (openMode)
            {
                case DatabaseOpenFileMode.ReadOnly:
                default:
                    //Pas de verrouillage d'ecriture du fichier, et pas de possibilité d'ecriture
                    {
                        S = new BinaryDataSource(Source, true);
                        break;
                    }

                case DatabaseOpenFileMode.ReadWriteLock:
                    //Verrouillage du fichier pour écriture, mais copie de la base en memoire (standard)
                    {
                        S = new BinaryDataSource(Source, true);
                        break;
                    }

                case DatabaseOpenFileMode.ReadComplete:
                    //Verrouillage du fichier pour écriture, mais copie de la base en memoire
                    //Copie du flux en memoire
                    {
                        S = new BinaryDataSource(Source, true);
                        S.CloseExternalSource();
                        break;
                    }
            }

             IDatabase Result= Load(S);
             if (DBReadOnly) Result.SetReadOnly();
             return Result;
        }

        public virtual IDatabase LoadStream(IStreamObject Source, DatabaseOpenFileMode openMode, bool closeSourceOnFinish)
        {
            return LoadStream(Source, openMode, closeSourceOnFinish,false);
        }

        public virtual IDatabase LoadFile(string FileName, DatabaseOpenFileMode openMode)
        {
            // Only ReadOnly mode yields a read-only database by default. ReadComplete and
            // ReadWriteLock stay writable.
            return LoadFile(FileName, openMode, openMode == DatabaseOpenFileMode.ReadOnly);
        }

        public virtual IDatabase LoadFile(string FileName, DatabaseOpenFileMode openMode, bool DBReadOnly)
        {
            // An empty name throws ArgumentNullException, and a missing file throws
            // FileNotFoundException, both before any stream is opened.
            System.ArgumentsHelper.CheckNullString(FileName, "FileName");
            if (!File.Exists(FileName))
                throw new FileNotFoundException(String.Format("Le fichier {0} n'existe pas", FileName), FileName);

            // Only ReadWriteLock opens the file for writing.
            System.IO.FileStream FS =
                    new FileStream(FileName, FileMode.Open, 
                        openMode == DatabaseOpenFileMode.ReadWriteLock ?
                            FileAccess.ReadWrite : FileAccess.Read, FileShare.Read);
                    //Le Read limite l'ouverture du fichier, par défaut...;

            bool keepBase = true;
            try
            {
                IDatabase Result = LoadStream(
                            new StreamCounterOverrider(FS), 
                            openMode,
                            true, 
                            DBReadOnly);
                // Records the file as the commit target once the load has succeeded.
                Result.DataSource.SetCommitFileTarget(FileName);
                return Result;
                
            }
            catch (Exception e)
            {
                // Failures are wrapped in InvalidOperationException, whereas Create(String, bool)
                // uses DSDataBaseException. The stream is closed only in that case.
                keepBase = false;
                throw new InvalidOperationException("Load Error", e);
            }
            finally
            {
                if (!keepBase) FS.Close();
            }
        }        

        public virtual IDatabase Load(IDataSource Source)
        {
            return Load(Source, false);
        }

        public virtual IDatabase Load(IDataSource Source, bool DBReadOnly)
        {
            return new Database(Source, DBReadOnly);
        }
    }
}
