/*
 * Command-line front end that reads the whole input into memory. It then either sorts it with
 * BWT_Medium_Sorter and writes the sorted block plus its index, or passes block and index to
 * BWT_Small_Desorter and writes that result. Main parses flags into strings, Sort and Desort check
 * flag combinations and do the I/O, and PrintError ends the process with the exit codes listed in
 * PrintHelp. Between the two modes, the index travels as a console line, a [n] tag in the file
 * name, or four big-endian trailing bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace FastBWT
{
	class Program
	{
		static void Main(string[] args)
		{
			// Fixes number formatting, such as the "N" timings, regardless of the machine's
			// locale.
			Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
			try
			{
				string Mode = null;
				string InFileName = null;
				string OutFileName = null;
				string Indexing = null;
				string TimeState = null;

				// When set, the next argument is taken as that flag's value before flag matching,
				// so "-i -bwt" makes "-bwt" a file name. Unknown arguments are ignored, and a
				// repeated flag overwrites the earlier one.
				string ExpectParam = null;
				uint Index = 0;
				foreach (var arg in args)
				{
					switch (ExpectParam)
					{
						case "-i":
							InFileName = arg;
							ExpectParam = null;
							continue;
						case "-o":
							OutFileName = arg;
							ExpectParam = null;
							continue;
						case "-id":
							if (!uint.TryParse(arg, out Index))
							{
								// PrintError exits the process, so a bad index never reaches
								// Desort.
								PrintError(1, "Wrong index");
							}
							ExpectParam = null;
							continue;
					}
					switch (arg.ToLower())
					{
						case "-bwt":
							Mode = "-bwt";
							break;
						case "-ubwt":
							Mode = "-ubwt";
							break;
						case "-i":
							ExpectParam = "-i";
							break;
						case "-o":
							ExpectParam = "-o";
							break;
						case "-id":
							ExpectParam = "-id";
							break;
						case "-ip":
						case "-in":
						case "-ii":
							Indexing = arg.ToLower();
							break;
						case "-t":
							TimeState = "-t";
							break;
						case "-stat":
							TimeState = "-stat";
							break;
					}
				}

				switch (Mode)
				{
					case "-bwt":
						Sort(InFileName, OutFileName, Indexing, TimeState);
						break;
					case "-ubwt":
						Desort(InFileName, OutFileName, Indexing, Index, TimeState);
						break;
					default:
						PrintHelp();
						break;
				}
			}
			catch (OutOfMemoryException)
			{
				// Allocating the whole block and its index arrays is where large inputs fail; this
				// maps that to exit code 3.
				PrintError(3, "Error: Out of memory. File is too big");
			}
			catch (Exception ex)
			{
				PrintError(4, "Error: " + ex.StackTrace + "\n\n" + ex.Message);
			}
		}

		private static void Sort(string I, string O, string Indexing, string TimeState)
		{
			byte[] Block;
			// -ip prints the index to the console and -in renames the output file, so neither
			// works when the data itself goes to standard output.
			if (O == null && Indexing != "-ii")
			{
				PrintError(1, "Error: only -ii is posible for console output");
			}
			if (O == null && TimeState != null)
			{
				PrintError(1, "Error: -t or -stat is forbidden for console output");
			}
			if (Indexing == null)
			{
				PrintError(1, "Error: indexing parameter is not specified");
			}
			Stream strm = null;
			Stream ostrm = null;

			if (I == null)
			{
				strm = Console.OpenStandardInput();
			}
			else
			{
				try
				{
					strm = new FileStream(I, FileMode.Open);
				}
				catch (Exception ex)
				{
					PrintError(2, "Can't open input stream: " + ex.Message);
				}
			}

			// Seekable input is read in one call sized to the stream length.
			if (strm.CanSeek)
			{
				Block = new byte[strm.Length];
				strm.Read(Block, 0, Block.Length);
			}
			else
			{
				// Other input is gathered in 1 MiB chunks, and a chunk is stored only when full,
				// until Read returns 0. For example, 2.5 MiB gives two parts plus Readed of 512
				// KiB, and a block of 2.5 MiB.
				byte[] bytes = new byte[1024 * 1024];
				List<byte[]> Parts = new List<byte[]>();
				int Readed = 0;
				int Count;
				do
				{
					Count = strm.Read(bytes, Readed, 1024 * 1024 - Readed);
					Readed += Count;
					if (Readed == 1024 * 1024)
					{
						Parts.Add(bytes);
						bytes = new byte[1024 * 1024];
						Readed = 0;
					}
				}
				while (Count != 0);
				Block = new byte[Parts.Count * 1024 * 1024 + Readed];
				Parallel.For(0, Parts.Count, i =>
				{
					Buffer.BlockCopy(Parts[i], 0, Block, i * 1024 * 1024, 1024 * 1024);
				});
				Buffer.BlockCopy(bytes, 0, Block, Parts.Count * 1024 * 1024, Readed);
			}
			strm.Close();

			// Sized exactly to the input, since the sorter's Group array must cover every
			// position.
			BWT_Medium_Sorter Sorter = new BWT_Medium_Sorter((uint)Block.Length);
			DateTime T0 = DateTime.Now;
			uint[] Indices = new uint[Block.Length];
			Sorter.GenerateVector(Block, Indices);
			List<StatisticStep> Stats = Sorter.Statistics;
			byte[] sorted = new byte[Block.Length];
			// Fills sorted from the rotation order and returns the index that the desort mode
			// later needs.
			long SortedIndex = ASorter.FillSortedBlock(Block, sorted, Indices, Block.Length);
			Indices = null;
			DateTime T1 = DateTime.Now;

			if (O == null)
			{
				ostrm = Console.OpenStandardOutput();
			}
			else
			{
				try
				{
					// Inserts the index before the extension in the same directory, e.g.
					// out/data.bin with index 42 becomes out/data[42].bin.
					if (Indexing == "-in")
					{
						string dirName = Path.GetDirectoryName(O);
						string Name = Path.GetFileNameWithoutExtension(O);
						string Ext = Path.GetExtension(O);
						O = Path.Combine(dirName, Name);
						O += string.Format("[{0}]{1}", SortedIndex, Ext);
					}
					ostrm = new FileStream(O, FileMode.Create);
				}
				catch (Exception ex)
				{
					PrintError(2, "Can't open output stream: " + ex.Message);
				}
			}
			switch (Indexing)
			{
				case "-in":
					ostrm.Write(sorted, 0, Block.Length);
					break;
				case "-ip":
					ostrm.Write(sorted, 0, Block.Length);
					Console.WriteLine(SortedIndex);
					break;
				case "-ii":
					ostrm.Write(sorted, 0, Block.Length);
					// Writes the low 32 bits big-endian, e.g. index 0x01020304 appends bytes 01 02
					// 03 04.
					ostrm.WriteByte((byte)(SortedIndex >> 24));
					ostrm.WriteByte((byte)(SortedIndex >> 16));
					ostrm.WriteByte((byte)(SortedIndex >> 8));
					ostrm.WriteByte((byte)(SortedIndex));
					break;
			}
			ostrm.Close();

			if (TimeState == "-stat")
			{
				// Groups worker records by doubling step; Max Duration shows the slowest worker,
				// which bounds that step.
				foreach (var step in Stats.GroupBy(s => s.Step))
				{
					Console.WriteLine("Step: {0}", step.Key);
					foreach (var Worker in step.OrderBy(i => i.ID))
					{
						Console.WriteLine(
							"  Worker {0}: Big={1}\tSmall={2}\tPoints={3}\tDuration={4:N}",
							Worker.ID, Worker.Big, Worker.Small, Worker.Point, Worker.Duration);
					}
					Console.WriteLine(
						"  Total: Big={0}\tSmall={1}\tPoints={2}\tDuration={3}\tMax Duration={4}",
						step.Sum(s => s.Big), step.Sum(s => s.Small), step.Sum(s => s.Point),
						step.Sum(s => s.Duration), step.Max(s => s.Duration));
				}
				Console.WriteLine("Total time: {0}", (T1 - T0).TotalSeconds);
			}
			if (TimeState == "-t")
			{
				Console.WriteLine((T1 - T0).TotalSeconds.ToString("N"));
			}
		}

		private static void Desort(string I, string O, string Indexing, uint Idx, string TimeState)
		{
			byte[] Block;
			if (Indexing == "-id" && Idx == ulong.MaxValue)
			{
				PrintError(1, "Error: Wrong index parameter");
			}
			if (O == null && TimeState != null)
			{
				PrintError(1, "Error: -t is forbidden for console output");
			}

			// Takes the digits between the last '[' and the last ']', e.g. data[42].bin gives 42;
			// a missing bracket or non-numeric text exits with code 1.
			if (Indexing == "-in")
			{
				if (I == null)
				{
					PrintError(1, "Error: -in is forbidden for console streams");
				}
				try
				{
					int ind1 = I.LastIndexOf('[');
					int ind2 = I.LastIndexOf(']');
					if (ind1 == -1 || ind2 == -1)
					{
						throw new Exception();
					}
					Idx = uint.Parse(I.Substring(ind1 + 1, ind2 - ind1 - 1));
				}
				catch (Exception)
				{
					PrintError(1, "Error: Can't extract index from file name");
				}
			}

			// Without -in or -ii, Idx keeps the -id value, or 0 if -id was not given.
			Stream strm = null;
			Stream ostrm = null;

			if (I == null)
			{
				strm = Console.OpenStandardInput();
			}
			else
			{
				try
				{
					strm = new FileStream(I, FileMode.Open);
				}
				catch (Exception ex)
				{
					PrintError(2, "Can't open input stream: " + ex.Message);
				}
			}

			long Length;
			if (strm.CanSeek)
			{
				Length = strm.Length;
				// With -ii the data is everything before the final four bytes, which hold the
				// index.
				if (Indexing == "-ii")
				{
					Length -= 4;
				}

				Block = new byte[Length];
				strm.Read(Block, 0, Block.Length);
				if (Indexing == "-ii")
				{
					Idx = (uint)((strm.ReadByte() << 24) | (strm.ReadByte() << 16) | (strm.ReadByte() << 8) | (strm.ReadByte()));
				}
			}
			else
			{
				byte[] bytes = new byte[1024 * 1024];
				List<byte[]> Parts = new List<byte[]>();
				int i = 0;
				int Count;
				do
				{
					Count = strm.Read(bytes, i, 1024 * 1024 - i);
					i += Count;
					if (i == 1024 * 1024)
					{
						Parts.Add(bytes);
						bytes = new byte[1024 * 1024];
						i = 0;
					}
				}
				while (Count != 0);
				Block = new byte[Parts.Count * 1024 * 1024 + i];
				Parallel.For(0, Parts.Count, n =>
				{
					Buffer.BlockCopy(Parts[n], 0, Block, n * 1024 * 1024, 1024 * 1024);
				});
				Buffer.BlockCopy(bytes, 0, Block, Parts.Count * 1024 * 1024, i);
				// Non-seekable input keeps the four index bytes at the end of Block, but Length
				// excludes them, and both the desorter and the output write use Length.
				if (Indexing == "-ii")
				{
					Length = Block.Length - 4;
					Idx = (uint)(Block[Length] << 24) | (uint)(Block[Length + 1] << 16) | (uint)(Block[Length + 2] << 8) | (Block[Length + 3]);
				}
				else
				{
					Length = Block.Length;
				}
			}
			strm.Close();

			BWT_Small_Desorter Desorter = new BWT_Small_Desorter();
			byte[] Desorted = new byte[Length];
			DateTime T0 = DateTime.Now;
			Desorter.Desort(Block, Idx, Desorted, Length);
			DateTime T1 = DateTime.Now;

			if (O == null)
			{
				ostrm = Console.OpenStandardOutput();
			}
			else
			{
				try
				{
					ostrm = new FileStream(O, FileMode.Create);
				}
				catch (Exception ex)
				{
					PrintError(2, "Can't open output stream: " + ex.Message);
				}
			}
			// Writes only Length bytes, so any trailing index bytes in Block are not copied.
			ostrm.Write(Desorted, 0, (int)Length);
			ostrm.Close();

			if (TimeState == "-t")
			{
				Console.WriteLine((T1 - T0).TotalSeconds.ToString("N"));
			}
		}

		/// <summary>
		/// Never returns; callers rely on this to stop after an invalid parameter or failed open.
		/// </summary>
		private static void PrintError(int Code, string Message)
		{
			Console.Error.WriteLine(Message);
			Environment.Exit(Code);
		}

		private static void PrintHelp()
		{
			Console.WriteLine("FastBWT 0.5 - BWT sorter using logarithmic sorting algorithm");
			Console.WriteLine("Fenviro Zenmeza (2016)");
			Console.WriteLine("--------------------------------------------------------");
			Console.WriteLine();
			Console.WriteLine("Usage for sorting: FastBWT -bwt [-i File Name] [-o File Name] [(-ip) (-in) (-ii)] [(-t) (-stat)]");
			Console.WriteLine("  -bwt\tSort with BWT algorythm");
			Console.WriteLine("  -i\tPath to input file. If empty, read from console");
			Console.WriteLine("  -o\tPath to output file. If empty, write to console");
			Console.WriteLine("  -ip\tPrint index to console. Forbidden if output goes to console");
			Console.WriteLine("  -in\tInsert index in file name. Forbidden if output goes to console");
			Console.WriteLine("  -ii\tAppend index to output stream as 4 last bytes in BIG endian order");
			Console.WriteLine("  -t\tPrint sorting time to console");
			Console.WriteLine("  -stat\tPrint statistics report to console");
			Console.WriteLine();
			Console.WriteLine("Usage for desorting: FastBWT -ubwt [-i File Name] [-o FileName] [-id Index] [-in] [-ii] [-t]");
			Console.WriteLine("  -ubwt\tDesort with BWT algorythm");
			Console.WriteLine("  -i\tPath to input file. If empty, read from console");
			Console.WriteLine("  -o\tPath to output file. If empty, write to console");
			Console.WriteLine("  -id\tIndex from sorter");
			Console.WriteLine("  -in\tGet Index from file name. Forbidden if input is console");
			Console.WriteLine("  -ii\tGet Index from input stream as 4 last bytes in BIG endian order");
			Console.WriteLine("  -t\tPrint desorting time to console");
			Console.WriteLine("--------------------------------------------------------");
			Console.WriteLine("Error codes:");
			Console.WriteLine("  0\tNo errors");
			Console.WriteLine("  1\tParameter error. Check parameter values");
			Console.WriteLine("  2\tI/O error. Can't read or write file");
			Console.WriteLine("  3\tOut of memory. The file is to big");
			Console.WriteLine("  4\tUnexpected error");
		}
	}
}
