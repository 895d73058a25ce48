/*
 * Decodes fixed-width symbols bit by bit with the range decoder. Each bit uses the adaptive model
 * at the current node of a binary tree stored in an array from index 1, where node n has children
 * 2n and 2n+1. Decode reads the most significant bit first and ReverseDecode the least significant
 * first. The static overload works on a shared array offset by startIndex.
 */
namespace SevenZip.Compression.RangeCoder
{
    internal struct BitTreeDecoder
    {
        private BitDecoder[] Models;
        private int NumBitLevels;

        public BitTreeDecoder(int numBitLevels)
        {
            NumBitLevels = numBitLevels;
            Models = new BitDecoder[1 << numBitLevels];
        }

        public void Init()
        {
            for (uint index = 1; index < (1 << NumBitLevels); index++)
                Models[index].Init();
        }

        /// <summary>
        /// With 3 levels and bits 1,1,0, the node goes 1, 3, 7, 14, and subtracting 8 gives 6.
        /// ReverseDecode would turn the same bits into 3.
        /// </summary>
        public uint Decode(Decoder rangeDecoder)
        {
            uint node = 1;
            for (int level = NumBitLevels; level > 0; level--)
                node = (node << 1) + Models[node].Decode(rangeDecoder);
            return node - ((uint)1 << NumBitLevels);
        }

        public uint ReverseDecode(Decoder rangeDecoder)
        {
            uint node = 1;
            uint symbol = 0;
            for (int bitIndex = 0; bitIndex < NumBitLevels; bitIndex++)
            {
                uint bit = Models[node].Decode(rangeDecoder);
                node <<= 1;
                node += bit;
                symbol |= bit << bitIndex;
            }
            return symbol;
        }

        public static uint ReverseDecode(BitDecoder[] Models, uint startIndex, Decoder rangeDecoder, int NumBitLevels)
        {
            uint node = 1;
            uint symbol = 0;
            for (int bitIndex = 0; bitIndex < NumBitLevels; bitIndex++)
            {
                uint bit = Models[startIndex + node].Decode(rangeDecoder);
                node <<= 1;
                node += bit;
                symbol |= bit << bitIndex;
            }
            return symbol;
        }
    }
}
