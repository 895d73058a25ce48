using System;
using DaldeVia.Luna.BaseTypes;
using DaldeVia.Luna.Interfaces.Streams;
using System.Text;

namespace DaldeVia.Luna.StorageApis
{
    /// <summary>
    /// Low-level access to block chains: allocate, size, read, write and release runs of linked
    /// blocks in the file.
    /// </summary>
    public interface IStorageChainManager
    {
        #region " Bitmap "
        /// <summary>
        /// Donne l'accès à l'index de localisation des murs de blocs vacants et des murs de blocs obstrués.
        /// </summary>
        StorageBitmapManager Bitmap { get; }
        #endregion
        #region " Chaining "
        /// <summary>
        /// Alloue un bloc chaîné parmi les blocs déjà existants dans le fichier ou en créant un bloc
        /// dont le bloc racine se trouvera obligatoirement à la fin du fichier.
        /// </summary>
        ulong Chain_Alloc(ulong originalBlockCount);

        /// <summary>
        /// Alloue un bloc chaîné parmi les blocs déjà existants dans le fichier ou en créant un bloc
        /// dont le bloc racine se trouvera obligatoirement à la fin du fichier.
        /// </summary>
        ulong Chain_Alloc(ulong preferedPage, ulong originalBlockCount);

        /// <summary>
        /// Throws when blockId is not a valid chain block. Callers use it to check a block before
        /// binding to it.
        /// </summary>
        void Chain_CheckInvalidBlock(ulong blockId);

        /// <summary>
        /// Copie sans inclusion de racine un bloc vers un bloc initialisé et retourne la taille du bloc destination.
        /// </summary>
        ulong Chain_Copy(ulong srcBlockStart, ulong dstBlockStart, ulong srcOffset, ulong dstOffset,
                                ulong count);

        /// <summary>
        /// Compte le nombre de blocs chaînés présents dans la chaîne.
        /// </summary>
        ulong Chain_Count(ulong blockStart);

        /// <summary>
        /// Marked obsolete as an error, so any call fails to compile.
        /// </summary>
        [Obsolete("Aucune architecture n'implémente cette fonctionnalité", true)]
        void Chain_Defrag(ulong blockId, bool prefereBegining);

        [Obsolete("Aucune architecture n'implémente cette fonctionnalité", true)]
        void Chain_Defrag(ulong blockId);

        /// <summary>
        /// Méthode fractionnée de Chain_SetLength
        /// </summary>
        void Chain_AdjustCount(ulong blockId, ulong newBlockCount);

        /// <summary>
        /// Récupère l'espace utilisé par les données sans représenter le nombre de blocs complets occupés
        /// par une chaîne.
        /// </summary>
        ulong Chain_Length(ulong blockStart);

        /// <summary>
        /// Méthode de lecture de données depuis la chaîne vers un buffer.
        /// </summary>
        int Chain_Read(ulong blockId, byte[] buffer, int offset, int count, ulong start);

        /// <summary>
        /// Méthode qui cède la propriété d'un bloc racine dans l'allocateur en marquant les non-racines en tant que non utilisés.
        /// </summary>
        void Chain_Release(ulong blockId);

        /// <summary>
        /// Méthode d'écriture de données dans la chaîne à partir d'un buffer.
        /// </summary>
        int Chain_Write(ulong blockId, byte[] buffer, int offset, int count, ulong start);

        /// <summary>
        /// Obsolete only as a warning. Callers should use the overload without autoExtend.
        /// </summary>
        [Obsolete("Normalement, autoExtend devrait toujours être true")]
        int Chain_Write(ulong blockId, byte[] buffer, int offset, int count, ulong start, bool autoExtend);

        [Obsolete("Aucune architecture n'implémente cette fonctionnalité")]
        ulong DefragId { get; }

        StorageKernel Kernel { get; }

        /// <summary>
        /// Récupère le noeud suivant dans notre bloc chaîné.
        /// </summary>
        ulong Stat_Chain_GetNext(ulong blockId);
        #endregion
        #region " Stats and misc "
        /// <summary>
        /// The string comparison the chain layer uses, for example when comparing node names.
        /// </summary>
        bool StringEqual(String a, String b);

        /// <summary>
        /// Représente l'objet utilisé par les entités internes pour lire et écrire des chaînes de caractères.
        /// </summary>
        String Utils_Chain_ReadString(ulong blockStart, ulong start);

        /// <summary>
        /// Représente l'objet utilisé par les entités internes pour lire et écrire des chaînes de caractères.
        /// </summary>
        void Utils_Chain_WriteString(ulong blockStart, ulong start, String value, bool autoTrim);

        /// <summary>
        /// Copies count bytes from source into the chain targetBlock, starting at byte start.
        /// </summary>
        void Utils_ReadToChain(IDSBasicStream source, ulong targetBlock, ulong start, Int64 count);

        Encoding Utils_StandardTextEncoding { get; set; }

        /// <summary>
        /// Copies count bytes from the chain, starting at byte start, into target.
        /// </summary>
        void Utils_WriteFromChain(ulong sourceBlock, IDSBasicStream target, ulong start, Int64 count);
        #endregion
    }
}
