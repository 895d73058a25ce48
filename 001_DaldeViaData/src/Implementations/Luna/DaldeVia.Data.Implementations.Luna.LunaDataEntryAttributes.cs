using DaldeVia.Data.Implementations.Luna.Bases;
using DaldeVia.Data.Implementations.Luna.Streams;
using DaldeVia.Luna.BaseTypes;
using DaldeVia.Luna.FS;
using System;
using System.Collections.Generic;

namespace DaldeVia.Data.Implementations.Luna
{
    /// <summary>
    /// Each named attribute is a child node of the given node, opened as a stream and cached by its
    /// element id.
    /// </summary>
    public class LunaDataEntryAttributes : MarshalByRefObject, IDataEntryAttributes
    {

        private ILunaNode node = null;
        /// <summary>
        /// Retourne le noeud actuel utilisé pour les attributes.
        /// </summary>
        public virtual ILunaNode Node
        {
            get { return this.node; }
        }

        /// <summary>
        /// Cette instance retourne le système de fichiers du noeud.
        /// </summary>
        private ILunaFS fs = null;
        public virtual ILunaFS FS
        {
            get { return this.fs; }
        }

        protected object this_lock = new object();
        /// <summary>
        /// Construit une instance de attribut, incorporée dans une base de données
        /// </summary>
        /// <param name="node">Le noeud sur laquelle les attributs doivent être chargés.</param>
        public LunaDataEntryAttributes(ILunaNode node)
        {
            this.node = node;
            ArgumentsHelper.CheckNullArg(node, "node");
            this.fs = node.FS;
        }

        /// <summary>
        /// Cette propriété représente l'ensemble des attributs actuellement en cours d'éxécution.
        /// </summary>
        private Dictionary<ulong, LunaDatabaseStream> runningStreams = null;
        /// <summary>
        /// Cette méthode représente la propriété RunningStreams.
        /// </summary>
        protected virtual Dictionary<ulong, LunaDatabaseStream> RunningStreams
        {
            get
            {
                lock (this_lock)
                {
                    // The cache is created on first use and again after Unload.
                    if (runningStreams == null)
                        runningStreams = new Dictionary<ulong, LunaDatabaseStream>();
                    return runningStreams;
                }
            }
        }

        /// <summary>
        /// Décharge le noeud actuel.
        /// </summary>
        public virtual void Unload()
        {
            // The cached streams are dropped without being closed.
            RunningStreams.Clear();
            runningStreams = null;
        }

        /// <summary>
        /// Retourne ou spécifie une attribut donnée.
        /// </summary>
        /// <param name="attribute_id">Le nom de l'attribut.</param>
        /// <returns>Retourne l'attribut. Retourne une erreur s'il n'existe pas.</returns>
        /// <exception cref="System.ArgumentNullException">Le nom est null ou vide.</exception>
        /// <exception cref="DaldeVia.Luna.Exceptions.PathExeption">Le nom de l'élément contient des caractères invalides..</exception>
        public virtual IStreamObject this[string attribute_id, bool canCreate]
        {
            get
            {
                lock (this_lock)
                {
                    // A null or empty name throws ArgumentNullException. Names containing
                    // database-invalid characters throw InvalidPathSyntaxException.
                    if (attribute_id == null || attribute_id == "")
                        throw new ArgumentNullException("attribute_id");
                    if (attribute_id.IndexOfAny(DSPathParser.DatabaseNameInvalidCharChar) > -1)
                        throw new InvalidPathSyntaxException(string.Format("Le nom ne peut pas contenir les caractères suivants : {0}", DSPathParser.InvalidPathCharsString));
                    var ch = Node.Child(attribute_id, canCreate);
                    return LoadStream(ch.LunaElement);
                }
            }
        }

        protected virtual IStreamObject LoadStream(ulong val)
        {
            lock (this_lock)
            {
                LunaDatabaseStream ret = null;
                // An open cached stream is reused, so every caller of one attribute shares the
                // same stream. A closed one is replaced by a new stream.
                if (RunningStreams.TryGetValue(val, out ret))
                {
                    if (ret.Closed)
                        RunningStreams.Remove(val);
                    else
                        return ret;
                }
                // Attribute streams are always opened as FixedSizeExtended.
                ret = new LunaDatabaseStream(FS, LunaStreamType.FixedSizeExtended, val, false);
                RunningStreams[val] = ret;
                return ret;
            }
        }

        /// <summary>
        /// Retourne un booléen indiquant si l'attribut spécifiée existe.
        /// </summary>
        /// <param name="attribute_id">Le nom de l'attribut à rechercher</param>
        public virtual bool Exists(string attribute_id)
        {
            lock (this)
            {
                return Node.ChildExists(attribute_id);
            }
        }

        /// <summary>
        /// Supprime l'attribut spécifiée, si il existe.
        /// </summary>
        /// <param name="attribute_id">Le nom de l'attribut à supprimer</param>
        public void Delete(string attribute_id)
        {
            lock (this_lock)
            {
                if (this.Exists(attribute_id))
                {
                    // The stream is fetched, and created if not cached, then closed and evicted
                    // before its node is deleted. Attribute streams are shared and made not
                    // closable, so it is made closable first: every holder then sees it closed.
                    var stream = (LunaDatabaseStream)this[attribute_id, false];
                    stream.CanClose = true;
                    stream.Close();
                    RunningStreams.Remove(stream.LunaElement);
                    Node.Child(attribute_id, false).Delete();
                }
            }
        }

        /// <summary>
        /// Retourne la liste des noms de toutes les attributes.
        /// </summary>
        public virtual string[] Attribute_ids
        {
            get { return Node.ChildNames; }
        }
    }
}
