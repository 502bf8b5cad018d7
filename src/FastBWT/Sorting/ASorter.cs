/*
 * Base for sorters that order a block's cyclic rotations into an index and then turn that index
 * into Burrows–Wheeler output; Statistics gathers StatisticStep records from the sorting steps.
 * The three FillSortedBlock overloads run the same loop over int, uint or long indexes.
 */
using System.Collections;
using System.Collections.Generic;

namespace FastBWT
{
    public abstract class ASorter
    {
        public List<StatisticStep> Statistics { get; private set; } = new List<StatisticStep>();

        public abstract long Sort(byte[] SourceBlock, ref byte[] TargetBlock, long DataSize = 0);
        public abstract void GenerateVector(byte[] SourceBlock, ICollection Index, long DataSize = 0);

        /// <summary>
        /// For each sorted rotation starting at Index[i], writes the byte just before it, wrapping
        /// to the last byte when the rotation starts at 0. It returns the row i where rotation 0
        /// landed, which is the start index a desorter needs; for DataSize 3 and Index[i]=0, t
        /// becomes 3 and SourceBlock[2] is written.
        /// </summary>
        public static long FillSortedBlock(byte[] SourceBlock, byte[] TargetBlock, int[] Index, long DataSize = 0)
        {
            if (DataSize == 0)
                DataSize = SourceBlock.Length;

            long NullIndex = -1;
            for (int i = 0; i < DataSize; i++)
            {
                int t = Index[i];
                if (t == 0)
                {
                    t = (int)DataSize;
                    NullIndex = i;
                }

                TargetBlock[i] = SourceBlock[t - 1];
            }

            return NullIndex;
        }
        public static long FillSortedBlock(byte[] SourceBlock, byte[] TargetBlock, uint[] Index, long DataSize = 0)
        {
            if (DataSize == 0)
                DataSize = SourceBlock.Length;

            // Unlike the int and long overloads, which start at -1, this one returns 0 when no
            // entry is 0.
            uint NullIndex = 0;
            for (uint i = 0; i < DataSize; i++)
            {
                uint t = Index[i];
                if (t == 0)
                {
                    t = (uint)DataSize;
                    NullIndex = i;
                }

                TargetBlock[i] = SourceBlock[t - 1];
            }

            return NullIndex;
        }
        public static long FillSortedBlock(byte[] SourceBlock, byte[] TargetBlock, long[] Index, long DataSize = 0)
        {
            if (DataSize == 0)
                DataSize = SourceBlock.Length;

            long NullIndex = -1;
            for (long i = 0; i < DataSize; i++)
            {
                long t = Index[i];
                if (t == 0)
                {
                    t = DataSize;
                    NullIndex = i;
                }

                TargetBlock[i] = SourceBlock[t - 1];
            }

            return NullIndex;
        }
    }
}
