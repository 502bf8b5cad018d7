/*
 * Abstract base for desorters, which invert a block's transform. FillDesortedBlock rebuilds the
 * block by following Vector as a chain of positions, starting at StartIndex.
 */
using System.Collections;

namespace FastBWT
{
    public abstract class ADesorter
    {
        public abstract byte[] Desort(byte[] SourceBlock, long StartIndex, byte[] TargetBlock = null, long DataSize = 0);
        public abstract ICollection GenerateVector(byte[] SourceBlock, ICollection Vector = null, long DataSize = 0);

        public static void FillDesortedBlock (byte[] SourceBlock, long StartIndex, byte[] TargetBlock, uint[] Vector, long DataSize = 0)
        {
            if (DataSize == 0)
                DataSize = SourceBlock.Length;

            for (int i = 0; i < DataSize; i++)
            {
                // Each step replaces StartIndex with Vector[StartIndex] and then emits the byte at
                // that new position, so the first output is never SourceBlock[StartIndex] itself.
                TargetBlock[i] = SourceBlock [StartIndex = Vector [StartIndex]];
            }
        }
    }
}
