/*
 * Sorts all cyclic rotations of a byte block by prefix doubling, leaving in Index the rotation
 * start positions in sorted order. InitSort buckets rotations by their first two bytes with a
 * parallel counting sort, sets each rotation's Group to its bucket's first slot, and queues
 * buckets of two or more as regions. DoSort then runs rounds with offsets 2, 4, 8 and so on. In
 * each round, worker contexts partition every region by the Group of the rotation CurLevel bytes
 * ahead and queue the resulting subranges. Only after all workers finish do they rewrite Group
 * from those subranges, so every comparison in a round reads the previous round's ranks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FastBWT
{
	public class BWT_Medium_Sorter : ASorter
	{
		private uint DataSize;
		/// <summary>
		/// Rotation start positions; rotations with equal known prefixes occupy one contiguous run.
		/// </summary>
		private uint[] Index;
		/// <summary>
		/// Rank of each rotation, equal to the Index slot where its current group of equal prefixes
		/// begins, so comparing ranks orders rotations by prefix.
		/// </summary>
		private uint[] Group;
		private long CurLevel;
		private List<Region<uint>> RegionsToSort;

		/// <summary>
		/// Group is sized here, so any DataSize passed later must not exceed BlockSize.
		/// </summary>
		public BWT_Medium_Sorter(uint BlockSize)
		{
			Group = new uint[BlockSize];
		}

		public override void GenerateVector(byte[] SourceBlock, System.Collections.ICollection Index, long DataSize = 0)
		{
			this.DataSize = (uint)(DataSize == 0 ? SourceBlock.Length : DataSize);
			// The collection must really be a uint[] of at least DataSize entries, or the cast or
			// later writes fail; the field is cleared afterwards so a later Sort call allocates
			// its own array.
			this.Index = (uint[])Index;
			InitSort(SourceBlock);
			DoSort();
			this.Index = null;
		}

		public override long Sort(byte[] SourceBlock, ref byte[] TargetBlock, long DataSize = 0)
		{
			if (DataSize == 0)
			{
				DataSize = SourceBlock.Length;
			}
			this.DataSize = (uint)DataSize;
			if (Index == null)
			{
				Index = new uint[Group.Length];
			}
			InitSort(SourceBlock);
			DoSort();
			if (TargetBlock == null)
			{
				TargetBlock = new byte[DataSize];
			}
			return FillSortedBlock(SourceBlock, TargetBlock, Index, DataSize);
		}

		private void InitSort(byte[] Block)
		{
			uint Threads = (uint)Environment.ProcessorCount;
			if (Threads < 2)
			{
				Threads = 1;
			}
			Task[] Tasks = new Task[Threads];
			uint[][,] PartStats = new uint[Threads][,];
			uint[,] TotalStat = new uint[256, 256];
			// Ceiling split; for DataSize 10 and 4 threads PartSize is 3, giving parts 0-2, 3-5,
			// 6-8 and 9-9.
			uint PartSize = (DataSize + Threads - 1) / Threads;
			uint Start = 0;
			for (int i = 0; i < Threads; i++)
			{
				uint[,] Stats = PartStats[i] = new uint[256, 256];
				uint PStart = Start;
				uint PEnd = Math.Min(PStart + PartSize, DataSize) - 1;
				// Rotations wrap, so the byte before position 0 is the last byte; pair (last,
				// first) belongs to the rotation starting at DataSize-1.
				byte LastByte = Start == 0 ? Block[DataSize - 1] : Block[Start - 1];
				Start = PEnd + 1;
				Tasks[i] = new Task(() =>
				{
					for (uint PI = PStart; PI <= PEnd; PI++)
					{
						byte curByte = Block[PI];
						// Counts the rotation starting at PI-1 under its first two bytes.
						Stats[LastByte, curByte]++;
						LastByte = curByte;
					}
				});
				Tasks[i].Start();
			}
			Task.WaitAll(Tasks);
			Start = 0;
			// Exclusive prefix sums in (first byte, second byte, thread) order: TotalStat becomes
			// each bucket's first slot and each thread's table its own start inside that bucket.
			// For example, a bucket at 10 holding 3 rotations from thread 0 and 2 from thread 1
			// gets slots 10-12 and 13-14. Threads therefore write disjoint slots, and buckets stay
			// in position order.
			for (int j = 0; j < 256; j++)
			{
				for (int k = 0; k < 256; k++)
				{
					TotalStat[j, k] = Start;
					for (int i = 0; i < Threads; i++)
					{
						uint Count = PartStats[i][j, k];
						PartStats[i][j, k] = Start;
						Start += Count;
					}
				}
			}
			Start = 0;
			// Partition bounds must match the counting pass exactly, or the per-thread offsets
			// point into the wrong slots.
			for (int i = 0; i < Threads; i++)
			{
				uint[,] Stats = PartStats[i];
				uint PStart = Start;
				uint PEnd = Math.Min(PStart + PartSize, DataSize) - 1;
				byte LastByte = Start == 0 ? Block[DataSize - 1] : Block[Start - 1];
				Start = PEnd + 1;
				Tasks[i] = new Task(() =>
				{
					for (uint PI = PStart; PI <= PEnd; PI++)
					{
						byte curByte = Block[PI];
						uint curIndex = PI == 0 ? DataSize - 1 : PI - 1;
						Index[Stats[LastByte, curByte]++] = curIndex;
						// Every rotation in a bucket gets the bucket's first slot as rank, so
						// ranks order rotations like their two-byte prefixes.
						Group[curIndex] = TotalStat[LastByte, curByte];
						LastByte = curByte;
					}
				});
				Tasks[i].Start();
			}
			Task.WaitAll(Tasks);
			Start = 0;
			RegionsToSort = new List<Region<uint>>(1 << 16);
			// Bucket starts are scanned in slot order. A start that differs from Start closes the
			// previous bucket Start..cur-1. Empty buckets repeat the same start and are skipped,
			// and one-element buckets are already final.
			for (int i = 0; i < 256; i++)
			{
				for (int j = 0; j < 256; j++)
				{
					uint curTotalStat = TotalStat[i, j];
					if (curTotalStat != Start)
					{
						if (curTotalStat > Start + 1)
						{
							RegionsToSort.Add(new Region<uint>(Start, curTotalStat - 1));
						}
						Start = curTotalStat;
					}
				}
			}
			// The last non-empty bucket has no following start and runs to the end.
			if (DataSize > Start + 1)
			{
				RegionsToSort.Add(new Region<uint>(Start, DataSize - 1));
			}
			// Largest regions first, so the longest work is picked up early while workers steal.
			RegionsToSort.Sort((a, b) => (b.End - b.Start).CompareTo(a.End - a.Start));
		}

		private void DoSort()
		{
			CancellationTokenSource CancelAll = new CancellationTokenSource();
			// At least two contexts; all share the same Index and Group arrays.
			SortingContext[] Contexts = new SortingContext[Math.Max(2, Environment.ProcessorCount)];
			// Only the last context receives the initial regions; the others get work by stealing
			// around the ring.
			Contexts[Contexts.Length - 1] = new SortingContext(Index, Group, DataSize, CancelAll.Token, RegionsToSort.ToArray())
			{
				ID = Contexts.Length - 1
			};
			for (int i = Contexts.Length - 2; i >= 0; i--)
			{
				Contexts[i] = new SortingContext(Index, Group, DataSize, CancelAll.Token)
				{
					Next = Contexts[i + 1],
					ID = i
				};
			}
			// Closes the ring so each context can visit every other through Next.
			Contexts[Contexts.Length - 1].Next = Contexts[0];
			RegionsToSort = null;
			Task[] Tasks = new Task[Contexts.Length];
			Statistics.Clear();
			// CurLevel starts at 2 because InitSort already ordered the first two bytes; comparing
			// ranks CurLevel ahead doubles the known prefix each round, e.g. the round with 2
			// yields 4-byte order. Rounds end at DataSize, where further doubling adds nothing for
			// cyclic rotations.
			for (CurLevel = 2; CurLevel < DataSize; CurLevel *= 2)
			{
				StatisticStep[] Stats = new StatisticStep[Tasks.Length];
				for (int i = 0; i < Tasks.Length; i++)
				{
					int n = i;
					Stats[n] = new StatisticStep { ID = n, Step = CurLevel };
					Tasks[n] = Task.Run(() => Contexts[n].SortingTask(Stats[n]));
				}
				// All sorting must finish before any regrouping, since RegroupingTask writes Group
				// values that SortRegion still reads.
				Task.WaitAll(Tasks);
				for (int i = 0; i < Tasks.Length; i++)
				{
					int n = i;
					Tasks[n] = Task.Run(() => Contexts[n].RegroupingTask(Stats[n]));
				}
				bool SortComplete = true;
				for (int i = 0; i < Tasks.Length; i++)
				{
					Tasks[i].Wait();
					// Big and Small count regions remapped this round; when both are zero for
					// every worker, each rotation sits alone in its group and the order is final.
					if (Stats[i].Big > 0 || Stats[i].Small > 0)
					{
						SortComplete = false;
					}
				}
				Statistics.AddRange(Stats);
				if (SortComplete)
				{
					break;
				}
			}
		}

		private static void swap(ref uint i1, ref uint i2)
		{
			uint tmp = i1;
			i1 = i2;
			i2 = tmp;
		}

		/// <summary>
		/// Holds one worker's input queues for the current round (BigRegions and SmallRegions with
		/// read positions) and its output queues for the next round. Each queue is a chain of
		/// fixed-size chunks with the newest chunk first.
		/// </summary>
		private class SortingContext
		{
			private uint[] Index;
			private uint[] Group;
			private long DataSize;
			private CancellationToken Cancel;
			private long CurLevel;
			public SortingContext Next;
			public int ID;
			private MemoryNode<Region<uint>> BigRegions;
			private int BigRegionsReadPos;
			private MemoryNode<Region<uint>> SmallRegions;
			private int SmallRegionsReadPos;
			private MemoryNode<Region<uint>> NewBigRegions = new MemoryNode<Region<uint>> { Data = new Region<uint>[1 << 7] };
			private int BigRegionsWritePos;
			private MemoryNode<Region<uint>> NewSmallRegions = new MemoryNode<Region<uint>> { Data = new Region<uint>[1 << 10] };
			private int SmallRegionsWritePos;
			private MemoryNode<uint> NewPointers = new MemoryNode<uint> { Data = new uint[1 << 12] };
			private int PointersWritePos;

			public SortingContext(uint[] Index, uint[] Group, long DataSize, CancellationToken Cancel, Region<uint>[] InitRegions = null)
			{
				this.Index = Index;
				this.Group = Group;
				this.DataSize = DataSize;
				this.Cancel = Cancel;
				if (InitRegions != null && InitRegions.Length > 0)
				{
					BigRegions = new MemoryNode<Region<uint>> { Data = InitRegions };
				}
			}

			/// <summary>
			/// Drains its own big regions first, then steals big regions from each other context
			/// around the ring, and only then does the same for small regions.
			/// </summary>
			public void SortingTask(StatisticStep Stat)
			{
				DateTime Start = DateTime.Now;
				CurLevel = Stat.Step;
				ID = Stat.ID;
				Region<uint>? BigRegion;
				SortingContext Context = this;
				do
				{
					BigRegion = Context.GetBigRegion();
					while (BigRegion != null)
					{
						if (Cancel.IsCancellationRequested)
						{
							return;
						}
						SortRegion(BigRegion.Value.Start, BigRegion.Value.End);
						BigRegion = Context.GetBigRegion();
					}
					Context = Context.Next;
				}
				while (Context != this);
				// Trims the partly filled head chunk so RegroupingTask, which walks Data.Length,
				// sees only written entries. This is done here because a small region spans fewer
				// than 65537 slots and cannot yield another big region.
				if (BigRegionsWritePos < 1 << 7)
				{
					Region<uint>[] tmpBigRegs = new Region<uint>[BigRegionsWritePos];
					Array.Copy(NewBigRegions.Data, tmpBigRegs, BigRegionsWritePos);
					NewBigRegions.Data = tmpBigRegs;
				}
				Region<uint>[] SRegions;
				int n;
				do
				{
					// Takes up to 16 regions per locked call; the entries are then read from the
					// shared chunk outside the lock.
					n = Context.GetSmallRegions(out SRegions, out int start);
					while (n > 0)
					{
						for (int i = 0; i < n; i++)
						{
							if (Cancel.IsCancellationRequested)
							{
								return;
							}
							SortRegion(SRegions[start + i].Start, SRegions[start + i].End);
						}
						n = Context.GetSmallRegions(out SRegions, out start);
					}
					Context = Context.Next;
				}
				while (Context != this);
				if (SmallRegionsWritePos < 1 << 10)
				{
					Region<uint>[] tmpSmallRegs = new Region<uint>[SmallRegionsWritePos];
					Array.Copy(NewSmallRegions.Data, tmpSmallRegs, SmallRegionsWritePos);
					NewSmallRegions.Data = tmpSmallRegs;
				}
				if (PointersWritePos < 1 << 12)
				{
					uint[] tmpPoints = new uint[PointersWritePos];
					Array.Copy(NewPointers.Data, tmpPoints, PointersWritePos);
					NewPointers.Data = tmpPoints;
				}
				Stat.Duration = (DateTime.Now - Start).TotalSeconds;
			}

			/// <summary>
			/// Three-way partition by the rank found CurLevel bytes ahead: lower ranks move to the
			/// front, higher to the back, and equal ones stay in the middle, which is queued for
			/// the next round. It recurses into the smaller outer side and loops on the larger,
			/// which keeps stack depth bounded.
			/// </summary>
			private void SortRegion(uint RStart, uint REnd)
			{
				while (true)
				{
					// The pivot comes from the middle slot; its offset position wraps cyclically
					// like every scan position.
					uint PivotPos = Index[(RStart + REnd) / 2] + (uint)CurLevel;
					if (PivotPos >= DataSize)
					{
						PivotPos -= (uint)DataSize;
					}
					uint PivotGroup = Group[PivotPos];
					long MaxPos = REnd + 1, MinPos = (long)RStart - 1;
					for (long i = RStart; i < MaxPos; i++)
					{
						uint ScanPos = Index[i] + (uint)CurLevel;
						if (ScanPos >= DataSize)
						{
							ScanPos -= (uint)DataSize;
						}
						uint ScanGroup = Group[ScanPos];
						if (ScanGroup != PivotGroup)
						{
							if (ScanGroup < PivotGroup)
							{
								MinPos++;
								swap(ref Index[MinPos], ref Index[i]);
							}
							else
							{
								MaxPos--;
								swap(ref Index[MaxPos], ref Index[i]);
								// Re-examines the element just swapped in from the back, which has
								// not been classified yet.
								i--;
							}
						}
					}
					// Both lengths are count minus one, so -1 means empty; for RStart 10 and REnd
					// 19 with two lower and three higher, MinPos is 11 and MaxPos is 17, giving
					// lengths 1 and 2 and a middle of 12-16.
					long LeftRegionLength = MinPos - RStart;
					long RightRegionLength = REnd - MaxPos;
					Region<uint> MidRegion = new Region<uint>((uint)(MinPos + 1), (uint)(MaxPos - 1));
					// End-Start of at least 65536 counts as big; one element becomes a pointer,
					// since its rank is final.
					if (MidRegion.End - MidRegion.Start >= 1 << 16)
					{
						WriteBigRegion(MidRegion);
					}
					else if (MidRegion.End == MidRegion.Start)
					{
						WritePointer(MidRegion.Start);
					}
					else
					{
						WriteSmallRegion(MidRegion);
					}
					if (LeftRegionLength > RightRegionLength)
					{
						if (RightRegionLength >= 0)
						{
							SortRegion((uint)MaxPos, REnd);
						}
						REnd = (uint)MinPos;
					}
					else
					{
						if (LeftRegionLength >= 0)
						{
							SortRegion(RStart, (uint)MinPos);
						}
						if (RightRegionLength < 0)
						{
							break;
						}
						RStart = (uint)MaxPos;
					}
				}
			}

			/// <summary>
			/// Runs after every worker has finished sorting: it applies the queued output to Group,
			/// makes the new queues next round's input and resets the write chunks.
			/// </summary>
			public void RegroupingTask(StatisticStep Stat)
			{
				DateTime Start = DateTime.Now;
				MemoryNode<Region<uint>> Node;
				for (Node = NewBigRegions; Node != null; Node = Node.Next)
				{
					for (int i = 0; i < Node.Data.Length; i++)
					{
						if (Cancel.IsCancellationRequested)
						{
							Stat.Duration += (DateTime.Now - Start).TotalSeconds;
							return;
						}
						RemapRegion(Node.Data[i]);
						Stat.Big++;
					}
				}
				if (NewBigRegions.Data.Length != 0)
				{
					BigRegions = NewBigRegions;
				}
				else
				{
					BigRegions = null;
				}
				BigRegionsReadPos = 0;
				BigRegionsWritePos = 0;
				NewBigRegions = new MemoryNode<Region<uint>> { Data = new Region<uint>[1 << 7] };
				for (Node = NewSmallRegions; Node != null; Node = Node.Next)
				{
					if (Cancel.IsCancellationRequested)
					{
						Stat.Duration += (DateTime.Now - Start).TotalSeconds;
						return;
					}
					for (int i = 0; i < Node.Data.Length; i++)
					{
						RemapRegion(Node.Data[i]);
						Stat.Small++;
					}
				}
				if (NewSmallRegions.Data.Length != 0)
				{
					SmallRegions = NewSmallRegions;
				}
				else
				{
					SmallRegions = null;
				}
				SmallRegionsReadPos = 0;
				SmallRegionsWritePos = 0;
				NewSmallRegions = new MemoryNode<Region<uint>> { Data = new Region<uint>[1 << 10] };
				for (MemoryNode<uint> PointerNode = NewPointers; PointerNode != null; PointerNode = PointerNode.Next)
				{
					foreach (uint point in PointerNode.Data)
					{
						// A singleton's rank becomes its own slot, which is its final position.
						Group[Index[point]] = point;
					}
					Stat.Point += PointerNode.Data.Length;
				}
				PointersWritePos = 0;
				NewPointers = new MemoryNode<uint> { Data = new uint[1 << 12] };
				Stat.Duration += (DateTime.Now - Start).TotalSeconds;
			}

			/// <summary>
			/// All members of a new region shared one old group. If the first member's rank already
			/// equals R.Start, the region begins where that old group began, so every member
			/// already holds this rank and the loop is skipped.
			/// </summary>
			private void RemapRegion(Region<uint> R)
			{
				if (Group[Index[R.Start]] != R.Start)
				{
					for (long i = R.Start; i <= R.End; i++)
					{
						Group[Index[i]] = R.Start;
					}
				}
			}

			private void WriteBigRegion(Region<uint> R)
			{
				// A full chunk is sorted largest first and a fresh chunk is pushed in front of it.
				if (BigRegionsWritePos == 1 << 7)
				{
					Array.Sort(NewBigRegions.Data, (r1, r2) => (r2.End - r2.Start).CompareTo(r1.End - r1.Start));
					BigRegionsWritePos = 0;
					NewBigRegions = new MemoryNode<Region<uint>> { Data = new Region<uint>[1 << 7], Next = NewBigRegions };
				}
				NewBigRegions.Data[BigRegionsWritePos++] = R;
			}

			private void WriteSmallRegion(Region<uint> R)
			{
				if (SmallRegionsWritePos == 1 << 10)
				{
					SmallRegionsWritePos = 0;
					NewSmallRegions = new MemoryNode<Region<uint>> { Data = new Region<uint>[1 << 10], Next = NewSmallRegions };
				}
				NewSmallRegions.Data[SmallRegionsWritePos++] = R;
			}

			private void WritePointer(uint Pos)
			{
				if (PointersWritePos == 1 << 12)
				{
					PointersWritePos = 0;
					NewPointers = new MemoryNode<uint> { Data = new uint[1 << 12], Next = NewPointers };
				}
				NewPointers.Data[PointersWritePos++] = Pos;
			}

			public Region<uint>? GetBigRegion()
			{
				// Locked because other workers steal from this context's queues.
				lock (this)
				{
					if (BigRegions != null)
					{
						Region<uint> R = BigRegions.Data[BigRegionsReadPos++];
						if (BigRegions.Data.Length == BigRegionsReadPos)
						{
							BigRegionsReadPos = 0;
							BigRegions = BigRegions.Next;
						}
						return R;
					}
					return null;
				}
			}

			public int GetSmallRegions(out Region<uint>[] Data, out int Start)
			{
				lock (this)
				{
					if (SmallRegions != null)
					{
						Data = SmallRegions.Data;
						Start = SmallRegionsReadPos;
						int count = Math.Min(16, Data.Length - Start);
						SmallRegionsReadPos += count;
						if (SmallRegionsReadPos == Data.Length)
						{
							SmallRegionsReadPos = 0;
							SmallRegions = SmallRegions.Next;
						}
						return count;
					}
					Data = null;
					Start = 0;
					return 0;
				}
			}
		}
	}

	/// <summary>
	/// One chunk in a singly linked chain of fixed-size arrays.
	/// </summary>
	class MemoryNode<T>
	{
		public T[] Data;
		public MemoryNode<T> Next;
	}
}
