/*
 * Checks the sorters in process: the small sorter and desorter round-trip a string, the medium
 * sorter's vector plus block filling gives known blocks and indices, and both sorters agree on a
 * large random input.
 */
using System;
using System.Text;
using Xunit;

namespace FastBWT.Tests
{
	public class SorterTests
	{
		[Fact]
		public void SmallSorterAndDesorter_RoundTrip()
		{
			byte[] Source = Encoding.ASCII.GetBytes("mississippi");
			byte[] Sorted = null;
			long Index = new BWT_Small_Sorter(Source.Length).Sort(Source, ref Sorted);
			Assert.Equal("pssmipissii", Encoding.ASCII.GetString(Sorted));
			Assert.Equal(4, Index);
			Assert.Equal("mississippi", Encoding.ASCII.GetString(new BWT_Small_Desorter().Desort(Sorted, Index)));
		}

		/// <summary>
		/// The index is the zero-based row of the text among its sorted rotations; banana's
		/// rotations sort as abanan, anaban, ananab, banana, nabana, nanaba, so banana is row 3 and
		/// the last characters give nnbaaa.
		/// </summary>
		[Theory]
		[InlineData("banana", "nnbaaa", 3)]
		[InlineData("aaab", "baaa", 0)]
		[InlineData("abab", "bbaa", 0)]
		[InlineData("hello", "hoell", 1)]
		[InlineData("zyxwvu", "vwxyzu", 5)]
		[InlineData("mississippi", "pssmipissii", 4)]
		public void MediumSorter_GivesBlockAndIndex(string Text, string Block, long Index)
		{
			// as Program.Sort drives it for -bwt
			byte[] Source = Encoding.ASCII.GetBytes(Text);
			uint[] Indices = new uint[Source.Length];
			new BWT_Medium_Sorter((uint)Source.Length).GenerateVector(Source, Indices);
			byte[] Sorted = new byte[Source.Length];
			Assert.Equal(Index, ASorter.FillSortedBlock(Source, Sorted, Indices, Source.Length));
			Assert.Equal(Block, Encoding.ASCII.GetString(Sorted));
		}

		[Fact]
		public void MediumSorter_MatchesSmallSorterOnRandomBytes()
		{
			byte[] Source = new byte[300000];
			// A fixed seed keeps the data the same on every run.
			new Random(7).NextBytes(Source);
			byte[] Medium = null, Small = null;
			long MediumIndex = new BWT_Medium_Sorter((uint)Source.Length).Sort(Source, ref Medium);
			long SmallIndex = new BWT_Small_Sorter(Source.Length).Sort(Source, ref Small);
			Assert.Equal(SmallIndex, MediumIndex);
			Assert.Equal(Small, Medium);
		}
	}
}
