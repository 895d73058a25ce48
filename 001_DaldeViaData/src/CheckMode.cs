using System;

namespace DaldeVia.Data
{
    /// <summary>
    /// Décrit le mode de vérifiation à appliquer sur un champ pour obtenir le résultat
    /// escompté.
    /// </summary>
    [Serializable]
    public enum CheckMode
    {
        /// <summary>
        /// Vérifie si la source est égale a la référence
        /// </summary>
        CheckEqual = 0,

        /// <summary>
        /// Vérifie si la source <b>n'est pas</b> égale a la référence
        /// </summary>
        CheckNotEqual,

        /// <summary>
        /// Vérifie si la source est strictement supérieure à la référence
        /// </summary>
        CheckSuperiorStrict,

        /// <summary>
        /// Vérifie si la source est strictement inférieure à la référence
        /// </summary>
        CheckInferiorStrict,

        /// <summary>
        /// Vérifie si la source est supérieure à la référence
        /// </summary>
        CheckSuperior,

        /// <summary>
        /// Vérifie si la source est inférieure à la référence
        /// </summary>
        CheckInferior,

        /// <summary>
        /// Vérifie si la source est existante (ce qui a pour conséquence l'ignorance
        /// du deuxième opérande)
        /// </summary>
        CheckFieldNotNull,

        /// <summary>
        /// Vérifie si la source est nulle (ce qui a pour conséquence l'ignorance du 
        /// deuxième opérande)
        /// </summary>
        CheckFieldNull,
    }
}
