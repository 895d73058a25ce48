using System;

namespace DaldeVia.Data
{
    /// <summary>
    /// Précise le mode d'ouverture du fichier de base de donnée
    /// </summary>
    [Serializable]
    public enum DatabaseOpenFileMode
    {
        /// <summary>
        /// Ouvre une fichier de base de donnée en lecture seule, sachant que le
        /// Fichier passé ne doit pas être un fichier réservé seulement à l'écriture
        /// </summary>
        ReadOnly = 0,
        /// <summary>
        /// Ouvre une base de donnée en écriture/lecture avec verouillage total du
        /// Fichier sous-jaçent
        /// </summary>
        ReadWriteLock = 1,

        /// <summary>
        /// Ouvre la base de donné et la transforme en flux, ce qui permet d'avoir le fichier
        /// ouvert en lecture/écriture en permanence. Il est possible au finalisateur de l'objet
        /// de database de fermer le flux pour vous, utilisez "CloseOpenedStream" pour vous 
        /// assurer que ceci n'arrive pas
        /// </summary>
        ReadComplete,
        /// <summary>
        /// Lecture d'une copie complète, le fichier reste libre (comme ReadComplete)
        /// </summary>
        OpenOnly = ReadComplete,
        /// <summary>
        /// Ouverture d'un fichier existant (comme ReadOnly)
        /// </summary>
        DatabaseOpenExisting = ReadOnly,
        /// <summary>
        /// Ouverture modifiable sur une copie (comme ReadWriteLock)
        /// </summary>
        Write = ReadWriteLock,
    }
}
