using System;

namespace DaldeVia.Luna.Helpers
{
    /// <summary>
    /// Classe gérant des opérations liées aux bit
    /// </summary>
    public static class BitHelper
    {

        /// <summary>
        /// retourne true si le bit est positionné, false sinon
        /// </summary>
        /// <param name="pInput">input (variable) à tester</param>
        /// <param name="pPosition">position du bit [1,8]</param>
        /// <returns>true si le bit est positionné, false sinon</returns>
        public static bool IsBitSet(this byte pInput, int pPosition)
        {
            if (pPosition < 1 || pPosition > 8) throw new ArgumentOutOfRangeException("pPositition n'est pas dans [1,8]");

            // Positions count from 1, so the shift is one less: position 1 tests 0x01, position 8
            // tests 0x80.
            byte vMask = (byte)(1 << pPosition - 1);
            return ((pInput & vMask) == vMask);
        }

        /// <summary>
        /// Positionne/Déplositionne un bit
        /// </summary>
        /// <param name="pInput">input (variable) dont le bit est à changer</param>
        /// <param name="pPosition">position du bit [1,8]</param>
        /// <param name="pSet">true pour positionner le bit, false pour le dépositionner</param>
        /// <returns>input squi a été modifié</returns>
        public static byte SetBit(this byte pInput, int pPosition, bool pSet)
        {
            if (pPosition < 1 || pPosition > 8) throw new ArgumentOutOfRangeException("pPositition n'est pas dans [1,8]");

            // The bit is flipped only when it differs from the wanted state; when it already
            // matches, the input is returned unchanged, so setting a set bit or clearing a clear
            // bit costs nothing.
            if (pSet != IsBitSet(pInput, pPosition))
            { // flip ??!!
                // XOR with the mask flips just that bit. Example: input 0x05, position 2, set true
                // gives 0x05 ^ 0x02 = 0x07.
                return (byte)(pInput ^ (1 << pPosition - 1));
            }
            else return pInput;
        }


        /// <summary>
        /// retourne true si le bit est positionné, false sinon
        /// </summary>
        /// <param name="pInput">input (variable) à tester</param>
        /// <param name="pPosition">position du bit [1,32]</param>
        /// <returns>true si le bit est positionné, false sinon</returns>
        public static bool IsBitSet(int pInput, int pPosition)
        {
            if (pPosition < 1 || pPosition > 32) throw new ArgumentOutOfRangeException("pPositition n'est pas dans [1,32]");

            // Position 32 gives 1 << 31, which is int.MinValue, so the sign bit can be tested and
            // set like any other.
            int vMask = 1 << pPosition - 1;
            return ((pInput & vMask) == vMask);
        }

        /// <summary>
        /// Positionne/déplositionne un bit
        /// </summary>
        /// <param name="pInput"> input (variable) dont le bit est à changer </param>
        /// <param name="pPosition"> position du bit [1,32] </param>
        /// <param name="pSet">true pour positionner le bit, false pour le dépositionner</param>
        /// <returns>input qui a été modifié</returns>
        public static int SetBit(int pInput, int pPosition, bool pSet)
        {
            if (pPosition < 1 || pPosition > 32) throw new ArgumentOutOfRangeException("pPositition n'est pas dans [1,32]");

            if (pSet != IsBitSet(pInput, pPosition))
            { // flip ??!!
                // Clearing position 32 on -1 gives int.MaxValue, because only the sign bit
                // changes.
                return pInput ^ (1 << pPosition - 1);
            }
            else return pInput;
        }


        /// <summary>
        /// retourne true si le bit est positionné, false sinon
        /// </summary>
        /// <param name="pInput">input (variable) à tester</param>
        /// <param name="pPosition">position du bit [1,64]</param>
        /// <returns>true si le bit est positionné, false sinon</returns>
        public static bool IsBitSet(long pInput, int pPosition)
        {
            if (pPosition < 1 || pPosition > 64) throw new ArgumentOutOfRangeException("pPositition n'est pas dans [1,64]");

            // The 1L literal keeps the shift in 64 bits; an int literal would mask the shift count
            // to five bits and could never reach the upper half.
            long vMask = 1L << pPosition - 1;
            return ((pInput & vMask) == vMask);
        }

        /// <summary>
        /// Positionne/déplositionne un bit
        /// </summary>
        /// <param name="pInput"> input (variable) dont le bit est à changer </param>
        /// <param name="pPosition"> position du bit [1,64] </param>
        /// <param name="pSet">true pour positionner le bit, false pour le dépositionner</param>
        /// <returns>input qui a été modifié</returns>
        public static long SetBit(long pInput, int pPosition, bool pSet)
        {
            if (pPosition < 1 || pPosition > 64) throw new ArgumentOutOfRangeException("pPositition n'est pas dans [1,64]");

            if (pSet != IsBitSet(pInput, pPosition))
            { // flip ??!!
                // Position 64 flips the sign bit, so setting it on 0 gives long.MinValue.
                return pInput ^ (1L << pPosition - 1);
            }
            else return pInput;
        }
    }
}
