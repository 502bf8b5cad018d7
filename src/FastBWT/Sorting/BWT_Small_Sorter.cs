/*
 * Sorts all cyclic rotations of a block by prefix doubling, then writes the transformed block
 * through FillSortedBlock. InitSort buckets positions by first byte into Index and gives each one
 * a Group rank equal to its bucket's start. DoSort then runs rounds with CurLevel = 1, 2, 4 and so
 * on, each re-sorting every unresolved region by the Group of the position CurLevel further on,
 * which doubles the bytes compared. A ring of SortingContext workers shares the regions; in each
 * round all of them sort first, and then each regroups the regions it produced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FastBWT
{
    public class BWT_Small_Sorter : ASorter
    {
        private const int BigSegment = 32768;
        private const int SmallPackage = 8;

        private int DataSize;
        private int[] Index;
        private int[] Group;

        private int[] Stats;
        private long CurLevel;

        #region Construction

        /// <summary>
        /// Group is sized once here, so every later DataSize must not exceed BlockSize.
        /// </summary>
        public BWT_Small_Sorter(int BlockSize)
        {
            Group = new int[BlockSize];
        }

        #endregion
        public override void GenerateVector(byte[] SourceBlock, ICollection Index, long DataSize = 0)
        {
            this.DataSize = (int)(DataSize == 0 ? SourceBlock.Length : DataSize);
            // The caller's collection must be an int[] holding at least DataSize entries; the
            // field is reset to null afterwards, so a later Sort allocates its own array.
            this.Index = (int[])Index;

            InitSort(SourceBlock);
            DoSort();

            this.Index = null;
        }

        public override long Sort(byte[] SourceBlock, ref byte[] TargetBlock, long DataSize = 0)
        {
            if (DataSize == 0)
                DataSize = SourceBlock.Length;

            this.DataSize = (int)DataSize;

            // Index and Group are instance state reused across calls, so one sorter must not run
            // two sorts at once.
            if (Index == null)
                Index = new int[Group.Length];

            InitSort(SourceBlock);
            DoSort();

            if (TargetBlock == null)
                TargetBlock = new byte[DataSize];

            return FillSortedBlock (SourceBlock, TargetBlock, Index, DataSize);
        }

        private void InitSort(byte[] Block)
        {
            Stats = new int[256];

            // Small blocks are counted serially; larger ones use Parallel.For with a per-thread
            // table that is merged under a lock.
            if (DataSize < 65536)
            {
                for (int i = 0; i < DataSize; i++)
                    Stats[Block[i]]++;
            }
            else
            {
                Parallel.For(0, DataSize, () => new int[256], (i, l, Stat) => { Stat[Block[i]]++; return Stat; }, (Stat) =>
                {
                    lock (Stats)
                        for (int i = 0; i < 256; i++)
                            Stats[i] += Stat[i];
                });
            }

            // prepare cumlative stats
            int[] cumStats = new int[256];
            // cumStats[b] is the first sorted position of byte b and stays fixed; posArr starts
            // equal to it but advances as positions are placed. For Stats[0]=2 and Stats[1]=3,
            // cumStats[1]=2 and cumStats[2]=5.
            int[] posArr = new int[256];
            for (int i = 1; i < 256; i++)
                posArr[i] = cumStats[i] = cumStats[i - 1] + Stats[i - 1];

            // build group array and sorting array
            for (int i = 0; i < DataSize; i++)
            {
                byte b = Block[i];
                // A position's Group is the start of its first-byte bucket, so comparing Group
                // values orders rotations by what has been sorted so far.
                Group [i] = cumStats[b];
                Index [posArr[b]++] = i;
            }
        }

        private void DoSort()
        {
            // One region per nonempty bucket, single-element buckets included, all treated as big
            // regions in the first round.
            var Regions = new List<Region<int>>();
            var Sources = new CancellationTokenSource();

            int StartIndex = 0;
            for (int i = 0; i < 256; i++)
            {
                if (Stats[i] > 0)
                {
                    Regions.Add(new Region<int>(StartIndex, StartIndex + Stats[i] - 1));
                    StartIndex += Stats[i];
                }
            }

            var Contexts = new SortingContext[Math.Max(2, Environment.ProcessorCount)];
            // Only the last context receives the initial regions; the others start empty and take
            // work from it through the ring.
            Contexts[Contexts.Length - 1] = new SortingContext(Index, Group, DataSize, Sources.Token, Regions.ToArray()) { ID = Contexts.Length - 1 };
            for (int i = Contexts.Length - 2; i >= 0; i--)
            {
                Contexts[i] = new SortingContext(Index, Group, DataSize, Sources.Token, null) { Next = Contexts[i + 1], ID = i };
            }

            // Closing the ring lets each worker's walk through Next come back to itself.
            Contexts[Contexts.Length - 1].Next = Contexts[0];

            var Tasks = new Task[Contexts.Length];

            Statistics.Clear();
            CurLevel = 1;
            // Each round sorts by 2×CurLevel leading bytes, using the ranks for CurLevel bytes
            // left by the previous round.
            while (CurLevel < DataSize)
            {
                var Stats = new StatisticStep[Tasks.Length];
                for (int i = 0; i < Tasks.Length; i++)
                {
                    int pos = i;
                    Stats[pos] = new StatisticStep { ID = pos, Step = CurLevel };
                    Tasks[pos] = Task.Run(() =>
                    {
                        Contexts[pos].SortingTask(Stats[pos]);
                    });
                }
                // All sorting must finish before any regrouping, because sorts read Group at other
                // positions and mixing ranks from two rounds would misorder them.
                Task.WaitAll(Tasks);

                for (int i = 0; i < Tasks.Length; i++)
                {
                    int pos = i;
                    Tasks[pos] = Task.Run(() => { Contexts[pos].RegroupingTask(Stats[pos]); });
                }
                
                // If no context remapped a big or small region, every rotation is a singleton with
                // its final rank.
                bool End = true;
                for (int i = 0; i < Tasks.Length; i++)
                {
                    Tasks[i].Wait();
                    if (Stats[i].Big > 0 || Stats[i].Small > 0)
                        End = false;
                }

                Statistics.AddRange(Stats);

                if (End)
                {
                    break;
                }

                CurLevel += CurLevel;
            }
        }

        private static void swap(ref int i1, ref int i2)
        {
            int t = i1;
            i1 = i2;
            i2 = t;
        }

        /// <summary>
        /// One worker's state. Index and Group are shared by all contexts. The current regions are
        /// read by any context under lock, while the New lists are written only by their owner
        /// during SortRegion and consumed by its RegroupingTask.
        /// </summary>
        private class SortingContext
        {
            int[]   Index, Group;
            int     DataSize;
            CancellationToken Cancel;
            int     CurLevel;

            public SortingContext Next;
            public int ID;

            MemoryNode<Region<int>> BigRegions;
            int BigRegionsReadPos;
            /// <summary>
            /// Each list is a chain of fixed-size blocks: the newest block is at the head and Next
            /// links to older, full ones.
            /// </summary>
            MemoryNode<Region<int>> NewBigRegions = new MemoryNode<Region<int>> { Data = new Region<int>[128] };

            MemoryNode<Region<int>> SmallRegions;
            int SmallRegionsReadPos;
            MemoryNode<Region<int>> NewSmallRegions = new MemoryNode<Region<int>> { Data = new Region<int>[1024] };

            int BigRegionsWritePos;
            int SmallRegionsWritePos;

            MemoryNode<int> NewPointers = new MemoryNode<int> { Data = new int[4096] };
            int PointersWritePos;

            public SortingContext(int[] Index, int[] Group, int DataSize, CancellationToken Cancel, Region<int>[] InitRegions = null)
            {
                this.Index = Index;
                this.Group = Group;
                this.DataSize = DataSize;
                this.Cancel = Cancel;

                if (InitRegions != null)
                    BigRegions = new MemoryNode<Region<int>> { Data = InitRegions };
            }

            public void SortingTask(StatisticStep Stat)
            {
                var Start = DateTime.Now;
                CurLevel = (int) Stat.Step;
                ID = Stat.ID;

                Region<int>? Region;
                SortingContext Context = this;
                do
                {
                    // Drains big regions from this context and then from each other one around the
                    // ring.
                    while ((Region = Context.GetBigRegion()) != null)
                    {
                        if (Cancel.IsCancellationRequested)
                            return;

                        SortRegion(Region.Value.Start, Region.Value.End);
                    }

                    Context = Context.Next;
                }
                while (Context != this);

                // Only the head block can be partly filled, so it is cut to its written length;
                // the later Data.Length loops then see only real entries. The small phase that
                // follows never creates big regions, so trimming here is final.
                if (BigRegionsWritePos < 128)
                {
                    var arr = new Region<int>[BigRegionsWritePos];
                    Array.Copy(NewBigRegions.Data, arr, BigRegionsWritePos);
                    NewBigRegions.Data = arr;
                }

                do
                {
                    Region<int>[] Regions;
                    int start, length;

                    // Small regions are fetched in batches of up to SmallPackage per lock.
                    while ((length = Context.GetSmallRegions(out Regions, out start)) > 0)
                    {
                        for (int i = 0; i < length; i++)
                        {
                            if (Cancel.IsCancellationRequested)
                                return;

                            SortRegion(Regions[start + i].Start, Regions[start + i].End);
                        }
                    }

                    Context = Context.Next;
                }
                while (Context != this);

                if (SmallRegionsWritePos < 1024)
                {
                    var arr = new Region<int>[SmallRegionsWritePos];
                    Array.Copy(NewSmallRegions.Data, arr, SmallRegionsWritePos);
                    NewSmallRegions.Data = arr;
                }

                if (PointersWritePos < 4096)
                {
                    int[] arr = new int[PointersWritePos];
                    Array.Copy(NewPointers.Data, arr, PointersWritePos);
                    NewPointers.Data = arr;
                }

                Stat.Duration = (DateTime.Now - Start).TotalSeconds;
            }

            /// <summary>
            /// Performs a three-way partition on the Group of the rotation CurLevel further on:
            /// smaller keys go to the front, equal keys to the middle, and larger keys to the back.
            /// The equal block is recorded as a new region, or as a pointer if it is one element.
            /// The smaller side is handled by recursion and the larger by looping, which bounds
            /// stack depth.
            /// </summary>
            private void SortRegion(int RStart, int REnd)
            {
                while (true)
                {
                    // Since both the index and CurLevel are below DataSize, a single subtraction
                    // wraps the offset around the cyclic block.
                    int pivot = Index[(RStart + REnd) / 2] + CurLevel;
                    if (pivot >= DataSize)
                        pivot -= DataSize;
                    int pg = Group[pivot];

                    long until = REnd + 1;
                    long at = RStart - 1;
                    for (long i = RStart; i < until; i++)
                    {
                        long ix = Index[i] + CurLevel;
                        if (ix >= DataSize)
                            ix -= DataSize;
                        int g = Group[ix];
                        if (g != pg)
                        {
                            if (g < pg)
                            {
                                at++;
                                swap(ref Index[at], ref Index[i]);
                            }
                            else
                            {
                                // The element swapped in from the back has not been examined yet,
                                // so i is stepped back to recheck it.
                                until--;
                                swap(ref Index[until], ref Index[i]);
                                i--;
                            }
                        }
                    }

                    // These are the side sizes minus one, so -1 means empty. For keys 2,5,2,9 in
                    // [4..7] with pivot 5, at=5 and until=7, giving a left side [4..5], a pointer
                    // 6 and a right side [7..7].
                    long leftSize = at - RStart;
                    long rightSize = REnd - until;

                    var newR1 = new Region<int>((int)(at + 1), (int)(until - 1));

                    // Regions spanning more than BigSegment positions go to the big list; single
                    // positions already have their final rank.
                    if (newR1.End - newR1.Start >= BigSegment)
                        WriteBigRegion(newR1);
                    else if (newR1.End == newR1.Start)
                        WritePointer(newR1.Start);
                    else
                        WriteSmallRegion(newR1);

                    // When leftSize > rightSize, leftSize ≥ 0, so the left side is never empty
                    // when the loop continues on it.
                    if (leftSize > rightSize)
                    {
                        if (rightSize >= 0)
                        {
                            SortRegion((int) until, REnd);
                        }

                        REnd = (int) at;
                    }
                    else
                    {
                        if (leftSize >= 0)
                        {
                            SortRegion(RStart, (int) at);
                        }

                        if (rightSize < 0)
                            break;

                        RStart = (int) until;
                    }
                }
            }

            /// <summary>
            /// Assigns new ranks after all sorting: each new region gets its start index as Group,
            /// and each pointer gets its own position, which is its final rank. The lists written
            /// this round then become next round's input.
            /// </summary>
            public void RegroupingTask(StatisticStep Stat)
            {
                DateTime Start = DateTime.Now;

                var Current = NewBigRegions;
                while(Current != null)
                {
                    for(int i = 0; i < Current.Data.Length; i++)
                    {
                        if(Cancel.IsCancellationRequested)
                        {
                            Stat.Duration += (DateTime.Now - Start).TotalSeconds;
                            return;
                        }

                        RemapRegion(Current.Data[i]);
                        Stat.Big++;
                    }

                    Current = Current.Next;
                }

                // An empty head block means nothing was written, and a null list ends the getters
                // at once.
                BigRegions = NewBigRegions.Data.Length > 0 ? NewBigRegions : null;
                BigRegionsReadPos = 0;
                BigRegionsWritePos = 0;
                NewBigRegions = new MemoryNode<Region<int>> { Data = new Region<int>[128] };

                Current = NewSmallRegions;
                while (Current != null)
                {
                    if (Cancel.IsCancellationRequested)
                    {
                        Stat.Duration += (DateTime.Now - Start).TotalSeconds;
                        return;
                    }

                    for (int i = 0; i < Current.Data.Length; i++)
                    {
                        RemapRegion(Current.Data[i]);
                        Stat.Small++;
                    }

                    Current = Current.Next;
                }

                SmallRegions = NewSmallRegions.Data.Length > 0 ? NewSmallRegions : null;
                SmallRegionsReadPos = 0;
                SmallRegionsWritePos = 0;
                NewSmallRegions = new MemoryNode<Region<int>> { Data = new Region<int>[1024] };

                var NodeP = NewPointers;
                while (NodeP != null)
                {
                    var arr = NodeP.Data;
                    // The pointer blocks are trimmed as well, so every entry is a written
                    // position.
                    foreach (var p in arr)
                        Group[Index[p]] = p;
                    Stat.Point += arr.Length;

                    NodeP = NodeP.Next;
                }

                PointersWritePos = 0;
                NewPointers = new MemoryNode<int> { Data = new int[4096] };
                Stat.Duration += (DateTime.Now - Start).TotalSeconds;
            }

            private void RemapRegion(Region<int> R)
            {
                // All members of a new region came from one region whose members shared a single
                // Group value, so if the first already equals R.Start, the rest do too.
                if (Group[Index[R.Start]] != R.Start)
                    for (long i = R.Start; i <= R.End; i++)
                        Group[Index[i]] = R.Start;
            }

            private void WriteBigRegion(Region<int> R)
            {
                if (BigRegionsWritePos == 128)
                {
                    // A filled block is ordered largest region first, so GetBigRegion hands out
                    // the largest regions of that block before the smaller ones.
                    Array.Sort(NewBigRegions.Data, (r1, r2) => (r2.End - r2.Start).CompareTo(r1.End - r1.Start));

                    BigRegionsWritePos = 0;
                    NewBigRegions = new MemoryNode<Region<int>> { Data = new Region<int>[128], Next = NewBigRegions }; // atta baby!!! save the old nodes as well!!!
                }

                NewBigRegions.Data[BigRegionsWritePos++] = R;
            }

            private void WriteSmallRegion(Region<int> R)
            {
                if (SmallRegionsWritePos == 1024)
                {
                    SmallRegionsWritePos = 0;
                    NewSmallRegions = new MemoryNode<Region<int>> { Data = new Region<int>[1024], Next = NewSmallRegions }; // atta baby!!! save the old nodes as well!!!
                }

                NewSmallRegions.Data[SmallRegionsWritePos++] = R;
            }

            private void WritePointer(int Pos)
            {
                if (PointersWritePos == 4096)
                {
                    PointersWritePos = 0;
                    NewPointers = new MemoryNode<int> { Data = new int[4096], Next = NewPointers }; // atta baby!!! save the old nodes as well!!!
                }

                NewPointers.Data[PointersWritePos++] = Pos;
            }

            #region Data Distribution (thread safe)

            /// <summary>
            /// Locked because any context in the ring may call this on any other. An exhausted
            /// block is dropped, and the next one is never empty.
            /// </summary>
            public Region<int>? GetBigRegion()
            {
                lock (this)
                {
                    if (BigRegions == null)
                        return null;

                    var data = BigRegions.Data[BigRegionsReadPos++];

                    if (BigRegions.Data.Length == BigRegionsReadPos)
                    {
                        BigRegionsReadPos = 0;
                        BigRegions = BigRegions.Next;
                    }

                    return data;
                }
            }

            public int GetSmallRegions(out Region<int>[] Data, out int Start)
            {
                lock (this)
                {
                    if (SmallRegions == null)
                    {
                        Data = null;
                        Start = 0;
                        return 0;
                    }

                    Data = SmallRegions.Data;
                    Start = SmallRegionsReadPos;
                    // If a block holds 20 regions and the read position is 16, this returns 4 and
                    // moves on to the next block.
                    var Remains = Math.Min(SmallPackage, Data.Length - Start);

                    SmallRegionsReadPos += Remains;

                    if (SmallRegionsReadPos == Data.Length)
                    {
                        SmallRegionsReadPos = 0;
                        SmallRegions = SmallRegions.Next;
                    }

                    return Remains;
                }
            }

            #endregion
        }
    }
}
