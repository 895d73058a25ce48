using System;
using DaldeVia.Luna.Commons;

namespace DaldeVia.Luna.FS
{
    /// <summary>
    /// Flux sur un noeud séquentiel SequentialChild d'un LunaNode. Le noeud parent tient la liste
    /// à laquelle il appartient ; cet objet ne garde que son id de bloc.
    /// </summary>
    public class LunaSequentialChild : LunaStream, ILunaSequentialChild
    {
        private LunaFS ownerFS;
        protected object sync = new object();
        private NodeChainCacheItem cache = null;
        protected LunaNode parentNodeLock = null;
        /// <summary>
        /// Id de bloc ; 0 signifie fermé
        /// </summary>
        private ulong node = 0;
        private ulong parentNode = 0;
        protected bool deleted = false;

        public LunaSequentialChild(LunaFS fs, ulong lunaNode, ulong parentNode, LunaNode parentNodeLock)
        {
            if (fs == null) throw new ArgumentNullException("fs");
            fs.Chain_CheckInvalidBlock(lunaNode);
            this.ownerFS = fs;
            this.node = lunaNode;
            this.parentNode = parentNode;
            this.parentNodeLock = parentNodeLock;
            this.cache = fs.Nodes.Cache_RetrieveCacheForNode(lunaNode);
        }

        protected override void Dispose(bool disposing)
        {
            this.parentNodeLock = null;
            base.Dispose(disposing);
        }

        public override NodeChainCacheItem Cache
        {
            get { return this.cache; }
        }

        public virtual byte this[SequentialChildAttribute item]
        {
            get
            {
                lock (this.sync)
                    return this.NodesManager.Node_SequentialChilds_GetAttribute(this.LunaElement, item);
            }
            set
            {
                lock (this.sync)
                    this.NodesManager.Node_SequentialChilds_SetAttribute(this.LunaElement, item, value);
            }
        }

        /// <summary>
        /// La longueur est lue à chaque appel dans le gestionnaire de noeuds : il n'y a pas de
        /// cache à invalider.
        /// </summary>
        public virtual void InvalidateLengthCache()
        {
        }

        public override ILunaFS FS
        {
            get { return this.ownerFS; }
        }

        protected virtual ulong ParentLunaNode { get { return this.parentNode; } }

        public override LunaStreamType StreamType
        {
            get { return LunaStreamType.SequentialChild; }
        }

        public override ulong LunaElement
        {
            get { return this.node; }
        }

        /// <summary>
        /// Ferme ce flux puis le retire de la liste de son parent.
        /// </summary>
        public virtual void Delete()
        {
            LunaNode whnd;
            ulong whe;
            lock (this.sync)
            {
                if (this.Deleted || this.Closed) return;
                whnd = this.parentNodeLock;
                whe = this.LunaElement;
                this.Close();
                // L'id est rétabli le temps que le parent retrouve ce noeud dans sa liste.
                this.node = whe;
                try
                {
                    if (!whnd.Deleted)
                        whnd.SequentialChilds_Remove(this);
                }
                finally
                {
                    this.node = 0;
                }
                this.deleted = true;
            }
        }

        public override bool Closed
        {
            get
            {
                return !(this.node != 0 && this.parentNodeLock != null) || this.ownerFS.Closed;
            }
        }

        public override void Close()
        {
            lock (this.sync)
            {
                base.Close();
                this.node = 0;
            }
        }

        ~LunaSequentialChild()
        {
            this.node = 0;
        }

        public virtual bool Deleted
        {
            get { return this.deleted; }
        }
    }
}
