/*
 * Exposes one sequential child of a node as a stream bound to its owning MoonFS, its own block id,
 * its parent's id and the parent MoonNode object. The cache item is fetched from the file system's
 * nodes manager once, at construction. Attribute reads and writes, Close and Delete all take the
 * same sync lock. The instance counts as closed once its id is zeroed, its parent reference is
 * dropped or the file system closes, and Delete relies on this by closing first and then asking
 * the parent to drop it.
 */
using DaldeVia.Luna.Commons;
using DaldeVia.Luna.FS;
using DaldeVia.Luna.StorageApis;
using System;

namespace DaldeVia.Luna.StorageApis2.FS
{
    public class MoonSequentialChild : LunaStream, ILunaSequentialChild
    {
            #region " Variables "
            private MoonFS fb;
            #region " FS "
            /// <summary>
            /// Spécifie l'objet MoonFS qui gère cet objet.
            /// </summary>
            public virtual MoonFS OwnerFS
            {
                get { return this.fb; }
                protected set { this.fb = value; }
            }
            /// <summary>
            /// One lock guards attributes, Close and Delete; Delete calls Close while holding it,
            /// which works because Monitor locks are reentrant.
            /// </summary>
            protected object sync = new object();
            #endregion

            #region " Block Cache "
            /// <summary>
            /// Set once in the constructor for the child's id and never refreshed afterwards.
            /// </summary>
            private NodeChainCacheItem cache = null;
            #endregion

            #region " Parents Nodes "
            /// <summary>
            /// Contient le MoonNode parent
            /// </summary>
            protected MoonNode parentNodeLock = null;
            #endregion

            #region " Node Handling "
            /// <summary>
            /// Zero marks the child as closed, and Closed reads it that way.
            /// </summary>
            private ulong node = 0;
            private ulong parentNode = 0;
            #endregion

            #region " Bool Handling "
            #region " Deleted "
            /// <summary>
            /// Only Delete sets this, so a child that was just closed still reports Deleted as
            /// false.
            /// </summary>
            protected bool deleted = false;
            #endregion
            #endregion
            #endregion

            #region " Constructors & Destructors "
            /// <summary>
            /// A null fs throws before anything is stored, and the id is checked by the file system
            /// before it is kept.
            /// </summary>
            public MoonSequentialChild(MoonFS fs, ulong lunaNode, ulong parentNode, MoonNode parentNodeLock)
            {
                if (fs == null) throw new ArgumentNullException("fs");
                fs.Chain_CheckInvalidBlock(lunaNode);
                this.OwnerFS = fs;
                this.node = lunaNode;
                this.parentNode = parentNode;
                this.parentNodeLock = parentNodeLock;
                this.cache = fs.Nodes.Cache_RetrieveCacheForNode(lunaNode);
            }
            #region " Dispose "
            /// <summary>
            /// Dropping the parent reference makes Closed true even while the id is still nonzero.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                this.parentNodeLock = null;
                base.Dispose(disposing);
            }
            #endregion
            #endregion

            #region " Properties "
            #region " Cache Properties "
                public override NodeChainCacheItem Cache
                {
                    get { return this.cache; }
                }
            #endregion
            #region " IDSSimpleSequentialChain "
            #region " Attributes "
            /// <summary>
            /// Retourne la valeur associée à un élément ou qui permet de fixer sa valeur.
            /// </summary>
            /// <param name="item">Elément concerné.</param>
            public virtual byte this[SequentialChildAttribute item]
            {
                get
                {
                    lock(this.sync)
                        return this.NodesManager.Node_SequentialChilds_GetAttribute(this.LunaElement ,item);
                }
                set
                {
                    lock (this.sync)
                        this.NodesManager.Node_SequentialChilds_SetAttribute(this.LunaElement, item, value);
                }
            }
            #endregion
            #endregion
            #region " ILunaSequentialChild "
            #region " FS and Node "
            public override Luna.FS.ILunaFS FS
            {
                get { return this.OwnerFS; }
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
            #endregion
            #region " SupressFinalize, Dispose et Finalisation "
            /// <summary>
            /// Supprime ce noeud séquentiel
            /// </summary>
            public virtual void Delete()
            {
                MoonNode whnd;
                ulong whe;
                lock (this.sync)
                {
                    // A closed child returns here, so it cannot be deleted through this instance
                    // and Deleted stays false.
                    if (this.Deleted || this.Closed) return;
                    whnd = this.parentNodeLock;
                    whe = this.LunaElement;
                    this.Close();
                    // Close has just zeroed the id, so it is put back so that LunaElement reports
                    // it while the parent removes this child.
                    this.node = whe;
                    try
                    {
                        // When the parent is already deleted, the removal call is skipped.
                        if (!whnd.Deleted)
                            whnd.SequentialChilds_Remove(this);
                    }
                    finally
                    {
                        // The id is zeroed again even if the removal throws; in that case the
                        // exception passes the next step and deleted stays false.
                        this.node = 0;
                    }
                    
                    this.deleted = true;
                }
            }

            public override bool Closed
            {
                get
                {
                    // Example: after Dispose clears the parent reference, a child with id 42
                    // reports true. The same holds with a zero id or a closed file system.
                    return !(this.node != 0 && this.parentNodeLock != null) ||
                        this.OwnerFS.Closed;
                }
            }
            public override void Close()
            {
                lock (this.sync)
                {
                    // The base class closes first, then the id is zeroed.
                    base.Close();
                    this.node = 0;
                }
            }

            ~MoonSequentialChild()
            {
                // The finalizer only zeroes the id and does not call Close.
                this.node = 0;
            }
            #endregion
            #region " OtherObserveElements "

            #region " Deleted "
            public virtual bool Deleted
            {
                get
                {
                    return this.deleted;
                }
            }
            #endregion
            #endregion
            #endregion
            #endregion
    }
}
