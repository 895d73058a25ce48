using DaldeVia.Data.Implementations.Luna.Bases;
using DaldeVia.Data.IO.Encryption;
using DaldeVia.Luna.BaseTypes;
using DaldeVia.Luna.Commons;
using DaldeVia.Luna.FS;
using DaldeVia.Luna.Helpers;
using DaldeVia.Luna.Interfaces.DbObjects;
using DaldeVia.Luna.Interfaces.Streams;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace DaldeVia.Data.Implementations.Luna.Streams
{
    /// <summary>
    /// Cette classe représente un stream entendu, compatible avec le format Luna.
    /// </summary>
    public class LunaExtendedStream : Stream, IDSStream, ILunaExtendedStream, IDSCommitableObject, ILunaRefCountedStream, IStreamObject, IStreamLayerable, IDSBasicStream, IDSCloseableObject, IDSObject, IDisposable
    {
        /// <summary>
        /// Représente l'état de chargement.
        /// <para/> - Le chargement peut s'effectuer depuis la source du stream, qui est le stream permanent. Aucune compression.
        /// <para/> - Le chargement peut s'effectuer depuis la temporaire stream, qui est le stream de travail permanent, issu de la décompression du stream permanent. Dans ce cas le passage par la source qui a permis cette élaboration est obligatoire.
        /// </summary>
        public enum LoadState
        {
            /// <summary>
            /// Pas chargé.
            /// </summary>
            Unloaded,
            /// <summary>
            /// Chargé depuis le stream permanent.
            /// </summary>
            LoadedInSource,
            /// <summary>
            /// Chargé depuis le stream de travail, qui a été initiallement élaboré à partir du flux permanent.
            /// </summary>
            LoadedInTemp
        }
        /// <summary>
        /// Stream source, permanent et sur lequel une opération d'enregistrement des données est accompli.
        /// </summary>
        private ILunaSequentialChild source = null;
        /// <summary>
        /// Stream de travail, issu de la décompression du stream source.
        /// </summary>
        private ILunaSequentialChild temp = null;
        /// <summary>
        /// Cette instance représente l'état actuelle de chargement du stream.
        /// </summary>
        private LoadState state = LoadState.Unloaded;
        /// <summary>
        /// Cette propriété spécifie si le stream deviendra fermé lors de l'invocation de Close().
        /// </summary>
        private bool disableDirectClose = false;
        /// <summary>
        /// Représente la base de données actuelle.
        /// </summary>
        private LunaDatabase database;
        /// <summary>
        /// Flag indique si le noeud actuel a été détruit.
        /// </summary>
        private bool finalized = false;
        private bool finalizerCalled = false;
        private bool finalizationEnded = false;
        private bool autoClose = false;
        /// <summary>
        /// Le mot de passe utilisé pour chiffrer les données.
        /// </summary>
        private string password = null;
        /// <summary>
        /// Indique si le contenu du stream a été modifié.
        /// </summary>
        protected bool changed = false;
        /// <summary>
        /// Cette propriété représente les gestionnaires de l'évènement OnBeforeFinalizeOrClose.
        /// </summary>
        private EventHandler beforeFinalizeOrClose = null;
        /// <summary>
        /// Cette instance représente les données originales. Elle demeure constante quelque soit la compression, l'encryption, le nombre de sauvegardes ou le type de stream. Elle assume une fonction d'identifiant unique.
        /// </summary>
        private ulong originalSource = 0;

        /// <summary>
        /// Construit un stream étendu compatible avec le format Luna.
        /// </summary>
        /// <param name="source">Le stream sur lequel les éléments seront stockés.</param>
        /// <param name="temp">Le stream de travail permanent, qui sera utilisé pour les opérations d'écriture.</param>
        /// <param name="disableDirectClose">Activer ou non la fermeture directe.</param>
        public LunaExtendedStream(LunaDatabase database, ILunaSequentialChild source, ILunaSequentialChild temp, bool disableDirectClose, bool autoClose)
        {
            this.autoClose = autoClose;
            this.source = source;
            this.temp = temp;
            this.disableDirectClose = disableDirectClose;
            this.database = database;
            // The fields are assigned before the null checks, so a failed check still leaves them
            // set on the partly built object.
            ArgumentsHelper.CheckNullArg(source, "source");
            ArgumentsHelper.CheckNullArg(temp, "temp");
            ArgumentsHelper.CheckNullArg(database, "database");
            // A closed source or temp is rejected. The exception names source when both are
            // closed.
            if (source.Closed || temp.Closed)
                throw new ObjectDisposedException(source.Closed ? "source" : "temp");
            // The source node id becomes the stream's identifier. Later commits rewrite the same
            // source node, so this value does not change.
            this.OriginalSource = source.LunaElement;
        }

        public virtual bool DisableDirectClose
        {
            get { return disableDirectClose; }
            set { disableDirectClose = value; }
        }



        public virtual LunaDatabase LunaDatabase
        {
            get { return this.database; }
        }

        public virtual bool AutoClose { get { return this.autoClose; } }

        /// <summary>
        /// Invoque l'évènement OnClose.
        /// </summary>
        protected virtual void InvokeCloseEvent()
        {
            // Lock order here is this instance first, then the database lock.
            if (this.LunaDatabase != null)
                lock (this)
                {
                    lock (LunaDatabase.ThisLock)
                    {
                        // This can run from Close, Dispose and the finalizer. The finalized flag
                        // makes the commit and the event happen at most once.
                        finalizerCalled = true;
                        if (!finalized)
                        {
                            // Modification
                            if (Changed && !this.LunaDatabase.Closed && !this.LunaDatabase.Closing && 
                                !this.LunaDatabase.TempFS.Closed && !this.LunaDatabase.FS.Closed && !source.Closed &&
                                !this.Temp.Closed && !this.Source.FS.Closed && !this.Temp.FS.Closed)
                            {
                                // On a read-only database nothing is committed, but finalization
                                // still completes.
                                if (!this.LunaDatabase.ReadOnly)
                                    this.CommitData();
                            }
                            finalized = true;
                            finalizationEnded = true;
                            // The handlers run after the commit, so they see the data already
                            // written to the source.
                            if (this.beforeFinalizeOrClose != null)
                                this.beforeFinalizeOrClose(this, EventArgs.Empty);
                        }
                    }
                }
        }

        ~LunaExtendedStream()
        {
            // Only the commit-and-notify path runs here. The source is not closed and the temp
            // node is not deleted.
            this.DisableDirectClose = false;
            this.InvokeCloseEvent();
        }

        /// <summary>
        /// Retourne le stream source du fluxetendu.
        /// </summary>
        public virtual ILunaSequentialChild Source
        {
            get { return this.source; }
        }

        /// <summary>
        /// Retourne le stream temporaire de fluxetendu.
        /// </summary>
        public virtual ILunaSequentialChild Temp
        {
            get { return this.temp; }
        }

        /// <summary>
        /// Retourne ou spécifie l'état chargée du stream.
        /// </summary>
        public virtual LoadState State
        {
            get { return state; }
            protected set { state = value; }
        }

        /// <summary>
        /// Cette propriété spécifie si le noeud source a été détruit.
        /// </summary>
        public virtual bool Deleted
        {
            get
            {
                lock (this)
                {
                    return this.Source.Deleted;
                }
            }
        }

        /// <summary>
        /// Une fois invoquée, sauvegarde toutes les modifications au dedans du stream de travail permanent dans le stream source.
        /// Elle supporte la compression des données. Les modifications au stream source seront effectuées uniquement si le stream temporaire a été chargé correctement.
        /// </summary>
        public virtual void StreamCommit()
        {
            lock (this)
            {
                // A stream that was never loaded has nothing to write back.
                if (this.State == LoadState.Unloaded)
                    return;
                // This returns before changed is reset, so Changed stays true.
                if (this.LunaDatabase.Closing || this.LunaDatabase.Closed)
                    return;
                // A rewrite is needed when the data lives in Temp. It is also needed when the
                // source was written directly but must now be encrypted or compressed. Plain data
                // written straight into the source is already in place.
                if (this.State != LoadState.LoadedInSource || (Changed && (this.HavePassword || CompressionMethod > 0)))
                {
                    // This moves the data into Temp first, so the next line can truncate the
                    // source without losing content.
                    this.StreamLoad(true);
                    this.Source.SetLength(0);
                    this.Source.Position = this.Temp.Position = 0;
                    // After the forced load these read Temp, whose header carries the method and
                    // password to apply.
                    bool flagC = this.CompressionMethod > 0;
                    bool flagE = this.HavePassword;
                    // Bit 1 of Header2 marks encrypted content, and StreamLoad tests the same bit.
                    this.Source[SequentialChildAttribute.Header2] = this.Source[SequentialChildAttribute.Header2].SetBit(1, flagE);
                    this.Source.CompressionMethod = this.CompressionMethod;
                    if (!flagE && !flagC)
                    {
                        MTBufferUtils.CopyStreams(this.Temp, this.Source, this.Temp.Length);
                    }
                    else
                    {
                        // La couche : Base
                        // La couche : Chiffrement des données
                        // La couche : Compression des données
                        Stream p = new CLRStreamWrapper((Stream)Source, false, true);
                        CompressionMethod c = CompressionMethodFromByte(this.Temp.CompressionMethod);
                        Stream p2 = null;
                        CryptoStream p3 = null;
                        if (flagC)
                        {
                            switch (c)
                            {
                                case DaldeVia.Data.CompressionMethod.Deflate:
                                    p = new DeflateStream(p, CompressionMode.Compress);
                                    break;
                                case DaldeVia.Data.CompressionMethod.GZIP:
                                    p = new GZipStream(p, CompressionMode.Compress);
                                    break;
                                case DaldeVia.Data.CompressionMethod.GZipFast:
                                    p = new GZipStream(p, CompressionLevel.Fastest);
                                    break;
                                case DaldeVia.Data.CompressionMethod.LZMA:
                                    // LZMA gets no wrapping stream here. It is applied in a
                                    // separate pass once the copy is done.
                                    break;
                                default:
                                    throw new NotSupportedException(c.ToString());
                            }
                            // The compression layer is kept so it can be closed when there is no
                            // crypto layer; closing the crypto layer closes it too.
                            p2 = p;
                        }
                        if (flagE)
                        {
                            PwdTdsCryptoStream PwdTdsCryptoStream;
                            p3 = PwdTdsCryptoStream = new PwdTdsCryptoStream(p, CryptoStreamMode.Write, this.Password);
                            p = PwdTdsCryptoStream;
                        }
                        MTBufferUtils.CopyStreamsUnsized((Stream)Temp, p);
                        // The crypto layer's final block must be flushed before the compressor is
                        // closed, or the last block would never be compressed.
                        if (p3 != null)
                        {
                            p3.FlushFinalBlock();
                            p3.Close();
                        }
                        if (p2 != null && p3 == null)
                        {
                            p2.Flush();
                            p2.Close();
                        }

                        // Ecrire le contenu LZMA
                        if (c == DaldeVia.Data.CompressionMethod.LZMA)
                        {
                            // For LZMA the source bytes are copied to a scratch root node in the
                            // temp file system. The source is then rebuilt as an 8-byte length
                            // followed by the compressed data. For example, 1000 bytes become the
                            // Int64 value 1000 followed by the LZMA output.
                            ILunaNode n = Temp.FS.LoadLunaNode(Temp.FS.Nodes.Node_Create_Root());
                            try
                            {
                                Source.Position = 0;
                                MTBufferUtils.CopyStreamsUnsized(Source, n);
                                Source.SetLength(0);
                                Source.Position = n.Position = 0;
                                Source.WriteInt64(n.Length); // Ecriture de la taille au début statique.
                                CompressManager.CompressLZMA(n, Source, n.Length);
                            }
                            finally
                            {
                                // The scratch node is deleted even when compression fails.
                                n.Delete();
                            }
                        }

                        Source.Flush();
                    }
                }
                // The flag is cleared even when the source needed no rewrite.
                changed = false;
            }
        }

        /// <summary>
        /// Une fois invoquée, la méthode charge le stream temporaire permanent depuis la source.
        /// Elle supporte la compression des données. Les modifications du stream temporaire seront sauvegardées dans le stream source une fois la méthode StreamUnload invoquée.
        /// </summary>
        /// <param name="forceSourceRelease">Forcer le chargement directement dans le stream temporaire. Il faudra transmettre par la suite les modifications apportées au flux par un StreamSave(), indépendamment de Changed.</param>
        public virtual void StreamLoad(bool forceSourceRelease)
        {
            lock (this)
            {
                // With the force flag, loading happens from Unloaded or LoadedInSource. Without
                // it, loading happens only from Unloaded.
                bool flagA = false;
                if (forceSourceRelease)
                    flagA = State != LoadState.LoadedInTemp; // Si on force la release dans le stream, il faut exclure le contexte actuel : Si l'état n'a pas déjà été chargé dans Temp.
                else
                    flagA = State == LoadState.Unloaded; // Sinon, en accord avec la gestion de l'état, charger si pas chargé.
                if (flagA)
                {
                    Source.Position = Temp.Position = 0;
                    // Temp is emptied before any refill, so whatever it held is discarded.
                    Temp.SetLength(0);
                    if (!forceSourceRelease && Source.Length <= 0) // Chargement différé dans la source. Chaque modification entraînera automatiquement le chargement dans le stream temporaire.
                    {
                        // An empty source is not copied. On a read-only file system the state
                        // becomes LoadedInTemp so that writes go to Temp rather than the source.
                        if (this.Source.FS.ReadOnly)
                            State = LoadState.LoadedInTemp;
                        else
                            State = LoadState.LoadedInSource;
                    }
                    else
                    {
                        // The source here holds plain bytes written directly, so they are copied
                        // without decoding.
                        if (this.State == LoadState.LoadedInSource)
                        {
                            MTBufferUtils.CopyStreams((Stream)Source, (Stream)Temp, Source.Length); // Chargement asynchrone au besoin.
                        }
                        else
                        {
                            bool flagC = Source.CompressionMethod > 0, flagE = Source[SequentialChildAttribute.Header2].IsBitSet(1);
                            // An encrypted source with no password throws, and the state stays
                            // unchanged.
                            if (flagE && !HavePassword) throw new BadPasswordException("Un mot de passe était requis");
                            if (!flagC && !flagE)
                            {
                                // Plain content without the force flag is read from the source in
                                // place, with no copy into Temp.
                                if (!forceSourceRelease)
                                {
                                    State = LoadState.LoadedInSource;
                                    return; // Chargement différé dans la source
                                }
                            }

                            // La couche : Base
                            // La couche : Chiffrement des données
                            // La couche : Compression des données
                            Stream p = new CLRStreamWrapper((Stream)Source, false, true);

                            CompressionMethod c = CompressionMethodFromByte(Source.CompressionMethod);
                            ILunaNode src2 = null;
                            try
                            {
                                if (flagC)
                                {
                                    if (c == DaldeVia.Data.CompressionMethod.LZMA)
                                    {
                                        // The LZMA layout starts with an 8-byte expected length.
                                        // Decompression goes into a scratch node, and a size
                                        // mismatch throws. For example, a prefix of 1000 with 999
                                        // bytes decompressed is rejected.
                                        p.Position = 0;
                                        src2 = this.Temp.FS.LoadLunaNode(Temp.FS.Nodes.Node_Create_Root());
                                        src2.Position = 0;
                                        long length = p.ReadInt64();
                                        CompressManager.DeCompressLZMA(new DaldeVia.Data.IO.StreamCounterOverrider(p), src2, p.Length);
                                        src2.Position = 0;
                                        if (!(src2.Length == length))
                                            throw new InvalidDataException("Données non valides");
                                        // Decryption, if any, now reads from the decompressed
                                        // scratch node.
                                        p = src2 as Stream;
                                    }
                                    else
                                        switch (c)
                                        {
                                            case DaldeVia.Data.CompressionMethod.Deflate:
                                                p = new DeflateStream(p, CompressionMode.Decompress);
                                                break;
                                            case DaldeVia.Data.CompressionMethod.GZIP:
                                            case DaldeVia.Data.CompressionMethod.GZipFast:
                                                p = new GZipStream(p, CompressionMode.Decompress);
                                                break;
                                            default:
                                                throw new NotSupportedException(c.ToString());
                                        }
                                }
                                if (flagE)
                                {
                                        p = new PwdTdsCryptoStream(p, CryptoStreamMode.Read, this.Password);
                                }
                                Source.Position = 0;
                                MTBufferUtils.CopyStreamsUnsized(p, (Stream)Temp);
                                // Copying the headers lets StreamCommit read the method and
                                // encryption bit from Temp.
                                Temp[SequentialChildAttribute.Header2] = Source[SequentialChildAttribute.Header2];
                                Temp.CompressionMethod = Source.CompressionMethod;
                                // The scratch node is not closed through p. It is deleted in the
                                // finally block.
                                if (p != src2 && (flagC || flagE))
                                    p.Close();
                            }
                            finally
                            {
                                // The scratch node is deleted even when decoding fails.
                                if (src2 != null)
                                    src2.Delete();
                            }
                        }
                        Temp.Position = 0;
                        // The state changes only after a full decode. An exception leaves the
                        // previous state.
                        State = LoadState.LoadedInTemp;
                    }
                }
            }
        }

        /// <summary>
        /// Représente la couche de compression par défaut.
        /// </summary>
        public static CompressionMethod CompressionMethodFromByte(byte val)
        {
            // Stored bytes map as 0 None, 1 GZIP, 2 LZMA, 3 Deflate, 4 GZipFast. Any other byte throws
            // NotSupportedException, including when it is read back through the getters.
            switch (val)
            {
                case 0x00:
                    return DaldeVia.Data.CompressionMethod.None;
                case 0x01:
                    return DaldeVia.Data.CompressionMethod.GZIP;
                case 0x02:
                    return DaldeVia.Data.CompressionMethod.LZMA;
                case 0x03:
                    return DaldeVia.Data.CompressionMethod.Deflate;
                case 0x04:
                    return DaldeVia.Data.CompressionMethod.GZipFast;
                default:
                    throw new NotSupportedException(val.ToString());
            }
        }

        /// <summary>
        /// Une fois invoquée, charge le fichier en vérifiant s'il a déjà été chargé.
        /// </summary>
        public virtual void EnsureLoad()
        {
            lock (this)
            {
                if (State == LoadState.Unloaded)
                    this.StreamLoad(false);
            }
        }

        protected virtual ILunaSequentialChild ActualElement
        {
            get
            {
                lock (this)
                {
                    // After EnsureLoad the state is Unloaded only if loading threw, so the
                    // exception below is the fallback.
                    this.EnsureLoad();
                    switch (this.State)
                    {
                        case LoadState.Unloaded:
                            break;
                        case LoadState.LoadedInSource:
                            return Source;
                        case LoadState.LoadedInTemp:
                            return Temp;
                    }
                    throw new InvalidOperationException("Stream non chargé");
                }
            }
        }

        /// <summary>
        /// Retourne la couche de compression actuelle.
        /// </summary>
        public virtual CompressionMethod DataCompressionMethod
        {
            get
            {
                lock (this)
                {
                    return CompressionMethodFromByte(this.ActualElement.CompressionMethod);
                }
            }
            set
            {
                lock (this)
                {
                    // Assurer le chargement
                    this.StreamLoad(true);
                    this.changed = true;
                    this.ActualElement.CompressionMethod = (byte)value;
                }
            }
        }

        /// <summary>
        /// Le mot de passe utilisé pour chiffrer les données. 
        /// </summary>
        public virtual string Password
        {
            get
            {
                lock (this) return password;
            }
            set
            {
                lock (this)
                {
                    // The password is stored before the load. An unloaded encrypted stream is
                    // therefore decrypted with this new value. A stream that is already loaded is
                    // not reloaded, and the next commit encrypts it with this password.
                    password = value;
                    this.StreamLoad(false);
                    changed = true;
                }
            }
        }

        /// <summary>
        /// Retourne un booléen indiquant si un mot de passe a été utilisé pour chiffrer les données.
        /// </summary>
        public virtual bool HavePassword
        {
            // Null and empty both mean no encryption.
            get { return Password != null && Password != ""; }
        }

        /// <summary>
        /// Une fois invoquée, charge les données manquantes.
        /// </summary>
        public virtual void LoadData()
        {
            this.StreamLoad(false);
        }

        /// <summary>
        /// Une fois invoquée, sauvegarde toutes les modifications.
        /// </summary>
        public virtual void CommitData()
        {
            this.StreamCommit();
        }

        /// <summary>
        /// Retourne ou spécifie la couche de compression actuelle.
        /// </summary>
        public virtual byte CompressionMethod
        {
            get { lock (this) return this.ActualElement.CompressionMethod; }
            set
            {
                lock (this)
                {
                    // Assurer le chargement
                    this.StreamLoad(true);
                    this.changed = true;
                    this.ActualElement.CompressionMethod = value;
                }
            }
        }

        /// <summary>
        /// Retourne un booléen indiquant si la méthode a été chargé dans le stream temporaire.
        /// </summary>
        public virtual bool Loaded
        {
            get { return this.State != LoadState.Unloaded; }
        }

        /// <summary>
        /// Lit une séquence d'octets depuis le stream courant et effectue les déplacements de position vers l'avant dans le stream du nombre d'octets lus.
        /// </summary>
        /// <param name="buffer">Tampon qui reçoit les octets en tant que source.</param>
        /// <param name="offset">Position de départ dans buffer.</param>
        /// <param name="count">Nombre maximal d'octets à lire.</param>
        /// <returns>Le nombre d'octets lu.</returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (this)
            {
                this.StreamLoad(false); return this.ActualElement.Read(buffer, offset, count);
            }
        }

        /// <summary>
        /// Ecrit une séquence d'octets dans le stream courant et effectue les déplacements de position vers l'avant du nombre d'octets lus.
        /// </summary>
        /// <param name="buffer">Tampon qui reçoit les octets en tant que source.</param>
        /// <param name="offset">Position de départ dans buffer.</param>
        /// <param name="count">Nombre maximal d'octets à lire.</param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (this)
            {
                // A zero or negative count neither loads the stream nor marks it changed.
                if (count <= 0)
                    return;
                this.StreamLoad(false);
                this.changed = true;
                this.ActualElement.Write(buffer, offset, count);
            }
        }

        /// <summary>
        /// Change la longueur du stream au nombre d'octets préalablement spécifiés.
        /// </summary>
        public override void SetLength(long value)
        {
            lock (this)
            {
                // The stream is marked changed before loading, even if the load then throws.
                changed = true;
                this.StreamLoad(false);
                this.ActualElement.SetLength(value);
            }
        }

        public virtual bool Changed { get { return this.changed; } }

        /// <summary>
        /// Retourne ou spécifie la longueur du stream.
        /// </summary>
        public override long Length
        {
            get
            {
                lock (this)
                {
                    this.StreamLoad(false);
                    return this.ActualElement.Length;
                }
            }
        }

        /// <summary>
        /// Représente l'évènement déclenchée pendant la fermeture ou la finalisation.
        /// </summary>
        public event EventHandler OnBeforeFinalizeOrClose
        {
            // Synchronized accessors lock on this instance, the same lock the other members take.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                this.beforeFinalizeOrClose += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                this.beforeFinalizeOrClose -= value;
            }
        }

        public virtual bool FinalizerCalled
        {
            get { return finalizerCalled; }
        }

        protected override void Dispose(bool disposing)
        {
            lock (this)
            {
                // Close reaches this through base.Close after InvokeCloseEvent has already run, so
                // on that path the call does nothing.
                InvokeCloseEvent();
                base.Dispose(disposing);
            }
        }

        protected virtual bool ExecuteAutoClose()
        {
            lock (this.LunaDatabase.ThisLock)
            {
                lock (this)
                    if (!this.Closed && !this.FinalizerCalled)
                    {
                        // A positive count means the stream is still referenced, so it stays open
                        // and false is returned.
                        if (this.RefCount > 0) // Cet élément est encore attaché à un objet et ne peut être fermé.
                            return false; 
                        // Direct close is re-enabled first, otherwise the Close call below would
                        // do nothing.
                        DisableDirectClose = false;
                        Close();
                    }
            }
            return true;
        }

        public override void Close()
        {
            // With direct close disabled, Close neither commits nor releases anything.
            if (!DisableDirectClose)
            {
                // This is set before taking the lock, so a RefCount change during closing does not
                // start another auto close. The database lock is taken before this instance's, the
                // order of the auto close and of the stream manager.
                finalizerCalled = true;
                lock (this.LunaDatabase != null ? this.LunaDatabase.ThisLock : this)
                lock (this)
                    if (!this.Closed)
                    {
                        // The commit runs before the temp node is deleted below, since Temp holds
                        // the only decoded copy.
                        InvokeCloseEvent();
                        base.Close();

                        if (Source != null && !Source.FS.Closed)
                        {
                            // The source is closed only while its file system is open.
                            Source.Close();
                        }

                        // Destruction du noeud
                        if (this.temp != null && temp.FS != null &&
                            !temp.FS.Closed && !temp.Deleted && !temp.Closed)
                        {
                            temp.Delete();
                        }
                        // With source null, Closed reports true from here on.
                        this.source = this.temp = null;
                    }
            }
        }

        /// <summary>
        /// Cette propriété spécifie si ce stream a été fermé. Aucun contenu n'a été chargée.
        /// </summary>
        public virtual bool FinalizationEnded
        {
            get { return finalizationEnded; }
        }

        /// <summary>
        /// Implémenter a Stream. Efface les élèments chargés.
        /// </summary>
        public override void Flush()
        {
            // This flushes only the current element and does not commit to the source.
            ActualElement.Flush();
        }

        /// <summary>
        /// Implémentation de Stream. Sauvegarde les modifications sur le volume source.
        /// </summary>
        public virtual void Commit()
        {
            this.StreamCommit();
            // Changed is cleared even when StreamCommit returned early without writing.
            changed = false;
        }





        /// <summary>
        /// Realise le déplacement de position.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            return ActualElement.Seek(offset, origin);
        }

        public virtual bool SupportCompression
        {
            get { return true; }
        }

        public virtual bool SupportEncryption
        {
            get { return true; }
        }

        /// <summary>
        /// Cette instance représente les données originales. Elle demeure constante quelque soit la compression, l'encryption, le nombre de sauvegardes ou le type de stream. Elle assume une fonction d'identifiant unique.
        /// </summary>
        public virtual ulong OriginalSource
        {
            get { return this.originalSource; }
            protected set { this.originalSource = value; }
        }

        /// <summary>
        /// Effectue une copie directe dans ce stream. Supporte les injections dans un stream existant.
        /// </summary>
        /// <param name="source">Le stream source.</param>
        /// <param name="count">Maximun des données à copier.</param>
        public virtual void CopyFrom(IDSBasicStream source, long count)
        {
            ActualElement.CopyFrom(source, count);
        }

        /// <summary>
        /// Effectue une copie directe de ce stream.
        /// </summary>
        /// <param name="target">Le stream destination.</param>
        /// <param name="count">Le nombre de bytes à copier. 0x0 pour tous.</param>
        /// <returns>Retourne le nombre d'octets copiés</returns>
        public virtual long CopyTo(IDSBasicStream target, long count)
        {
            return ActualElement.CopyTo(target, count);
        }

        /// <summary>
        /// Charge depuis une ressource avec un maximum d'octets à transférer.
        /// </summary>
        /// <param name="source">Le stream source pour les données.</param>
        /// <param name="count">Le nombre de bytes à lire.</param>
        /// <returns>Retourne le nombre d'octets lus.</returns>
        public virtual long ReadFrom(IStreamObject source, long count)
        {
            lock (this)
            {
                if (count <= 0)
                    return 0;
                long backupOrg = this.Position;
                try
                {
                    changed = true;
                    // Data is written from offset 0 whatever the current position, and the
                    // position is restored afterwards.
                    this.Position = 0;
                    // The count is capped to what the source has left. For example, length 100,
                    // position 40 and count 500 give 60.
                    count = Math.Min(Math.Max(0, source.Length - source.Position), count);
                    this.CopyFrom(source, count);
                }
                finally
                {
                    this.Position = backupOrg;
                }
                return count;
            }
        }

        /// <summary>
        /// Ecrit depuis ce stream avec un maximum d'octets à transférer.
        /// </summary>
        /// <param name="target">Le stream destination pour les données.</param>
        /// <param name="count">Le nombre de bytes à écrire.</param>
        /// <returns>Retourne le nombre d'octets écrits.</returns>
        public virtual long WriteTo(IStreamObject target, long count)
        {
            lock (this)
            {
                long backupOrg = this.Position;
                try
                {
                    // The copy always starts at offset 0, with the count capped to Length. For
                    // example, Length 50 and count 200 give 50.
                    this.Position = 0;
                    count = Math.Min(count, this.Length);
                    this.CopyTo(target, count);
                }
                finally
                {
                    this.Position = backupOrg;
                }
                return count;
            }
        }

        /// <summary>
        /// Cette propriété spécifie si le stream actuel a été disposé, en utilisation de Close().
        /// </summary>
        public virtual bool Closed
        {
            // The stream counts as closed when the source is null, finalized is set, or the source
            // is deleted or closed. A null source short-circuits before Source.Closed is read.
            get { return !(Source != null && !finalized && !Source.Deleted) || Source.Closed; }
        }

        /// <summary>
        /// Cette propriété supprint les appels suivantes
        /// * LibBuildCloneMethod
        /// * LibFixCloneMethod
        /// * BuildStream
        /// * LibBuildStreamableLayers
        /// </summary>
        public virtual bool SupportLayerFunctions { get { return false; } }

        public virtual Models.StorableMethodRef RebuildMethod { get { throw new Exception("The method or operation is not implemented."); } }

        public virtual long Store(IStreamObject target)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public virtual long Load(IStreamObject source)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        private int refCount = 0;
        public virtual int RefCount
        {
            get { return this.refCount; }
            // Negative values are stored as 0. Each set that leaves the count at 0 on an
            // auto-close stream tries to close it.
            set { this.refCount = Math.Max(value, 0); if (this.AutoClose && this.refCount <= 0 && !this.Closed && !this.FinalizerCalled) this.ExecuteAutoClose(); }
        }
        public virtual bool InUse { get { return RefCount > 0; } }

        /// <summary>
        /// Retourne ou spécifie la position actuelle dans le stream.
        /// </summary>
        public override long Position
        {
            // Position, and the members built on it, load the stream through ActualElement.
            get { return this.ActualElement.Position; }
            set { this.ActualElement.Position = value; }
        }

        /// <summary>
        /// Retourne ou spécifie un booléen indiquant si la position a atteint la fin du stream.
        /// </summary>
        public bool Eof
        {
            get { return this.Position >= this.Length; }
        }

        /// <summary>
        /// Cette propriété spécifie si le stream est en lecture seule
        /// </summary>
        public bool ReadOnly
        {
            get { return this.ActualElement == null || this.ActualElement.ReadOnly; }
        }

        /// <summary>
        /// Retourne le nombre d'octets lisibles depuis la position actuelle jusqu'à la fin du flux. Toujours positive.
        /// </summary>
        public long Readable
        {
            get { return Math.Max(0, this.Length - this.Position); }
        }

        /// <summary>
        /// Retourne un booléen indiquant si le stream ouvert peut être lu.
        /// </summary>
        public override bool CanRead
        {
            // ActualElement throws instead of returning null, so reading these loads the stream.
            get { return !(this.ActualElement == null); }
        }

        /// <summary>
        /// Retourne un booléen indiquant si le stream ouvert permet le déplacement de position depuis la méthode Seek(); longueur du flux, charge appliquée sur la méthode SetLength() et la position avec Position.
        /// </summary>
        public override bool CanSeek
        {
            get { return !(this.ActualElement == null); }
        }

        /// <summary>
        /// Retourne un booléen indiquant si le stream ouvert permet l'enregistrement des données.
        /// </summary>
        public override bool CanWrite
        {
            get { return !(this.ActualElement == null); }
        }
    }
}
