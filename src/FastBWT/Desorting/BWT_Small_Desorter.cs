/*
 * Builds the vector that FillDesortedBlock walks: a stable counting sort of the block's bytes,
 * recording for each sorted position the source index it came from. Desort builds a new vector on
 * every call and then runs the chain walk.
 */
using System.Collections;

namespace FastBWT
{
    public class BWT_Small_Desorter : ADesorter
    {
        public override ICollection GenerateVector(byte[] SourceBytes, ICollection Vector = null, long DataSize = 0)
        {
            if (DataSize == 0)
                DataSize = SourceBytes.Length;
            if (Vector == null)
                Vector = new uint[DataSize];

            uint[] Alphabet = new uint[256];

            for (int i = 0; i < DataSize; i++)
            {
                Alphabet[SourceBytes[i]]++;
            }

            // Turns the per-byte counts into exclusive prefix sums, so Alphabet[t] becomes the
            // first sorted position for byte t; for counts a=2, b=1, 'a' starts at 0 and 'b' at 2.
            uint cs = 0;
            for (int t = 0; t < 256; t++)
            {
                uint c = Alphabet[t];
                Alphabet[t] = cs;
                cs += c;
            }

            uint[] C = (uint[])Vector;
            for (long i = 0; i < DataSize; i++)
            {
                // Scanning in source order and post-incrementing each byte's cursor keeps equal
                // bytes in their original order; for input "ba", C[1]=0 and C[0]=1.
                C[Alphabet[SourceBytes[i]]++] = (uint)i;
            }

            return Vector;
        }

        public override byte[] Desort(byte[] SourceBlock, long StartIndex, byte[] TargetBlock = null, long DataSize = 0)
        {
            if (DataSize == 0)
                DataSize = SourceBlock.Length;
            if (TargetBlock == null)
                TargetBlock = new byte[DataSize];

            uint[] Vector = (uint[])GenerateVector(SourceBlock, null, DataSize);

            FillDesortedBlock(SourceBlock, StartIndex, TargetBlock, Vector, DataSize);

            return TargetBlock;
        }
    }
}
