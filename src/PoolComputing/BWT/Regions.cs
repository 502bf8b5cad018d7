/*
 * Region is an inclusive Start..End pair of Index slots; StatisticStep records one worker's counts
 * and seconds for one step.
 */
namespace FastBWT
{
	struct Region<T>
	{
		public T Start;
		public T End;

		public Region(T Start, T End)
		{
			this.Start = Start;
			this.End = End;
		}

		public uint Len => (uint)(object)End - (uint)(object)Start;
	}

	public class StatisticStep
	{
		public int ID;
		public long Step;
		public long Big;
		public long Small;
		public long Point;
		public double Duration;
	}
}
