/*
 * Runs the built FastBWT.dll under the dotnet host inside a fresh temporary directory, optionally
 * feeding standard input, and returns the exit code, the raw standard output bytes and the
 * standard error text. Tests write inputs there, call -bwt or -ubwt with file or stream arguments,
 * and check files, output and exit codes. The directory is deleted after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace FastBWT.Tests
{
	// Program ends with Environment.Exit, so each test runs the built FastBWT.dll as its own process.
	public class ProgramTests : IDisposable
	{
		private readonly string Dir = Directory.CreateTempSubdirectory("fastbwt").FullName;

		public void Dispose() => Directory.Delete(Dir, true);

		private (int Code, byte[] Out, string Err) Run(string Args, byte[] Input = null)
		{
			var Info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "FastBWT.dll")}\" {Args}")
			{
				WorkingDirectory = Dir,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			using Process P = Process.Start(Info);
			// Both output pipes are drained asynchronously before any input is written, so the
			// child cannot stall on a full pipe while the test is still writing or waiting.
			Task<string> Err = P.StandardError.ReadToEndAsync();
			var Out = new MemoryStream();
			Task Copy = P.StandardOutput.BaseStream.CopyToAsync(Out);
			if (Input != null)
			{
				P.StandardInput.BaseStream.Write(Input);
			}
			// Closing standard input signals end of data to a child reading its source from the
			// stream; it is closed even when no input is given.
			P.StandardInput.Close();
			P.WaitForExit();
			// The process can exit before the copy task has moved every byte, so the task is
			// awaited before the buffer is read.
			Copy.Wait();
			return (P.ExitCode, Out.ToArray(), Err.Result);
		}

		private string Text(byte[] Bytes) => Encoding.ASCII.GetString(Bytes).Trim();

		private void WriteBanana() => File.WriteAllText(Path.Combine(Dir, "in.txt"), "banana");

		[Fact]
		public void Bwt_HandsIndexOverThreeWays()
		{
			WriteBanana();
			var R = Run("-bwt -i in.txt -o p.bwt -ip");
			Assert.Equal(0, R.Code);
			Assert.Equal("3", Text(R.Out));
			Assert.Equal("nnbaaa", File.ReadAllText(Path.Combine(Dir, "p.bwt")));

			Assert.Equal(0, Run("-bwt -i in.txt -o n.bwt -in").Code);
			Assert.Equal("nnbaaa", File.ReadAllText(Path.Combine(Dir, "n[3].bwt")));

			Assert.Equal(0, Run("-bwt -i in.txt -o i.bwt -ii").Code);
			// With -ii the index 3 follows the block as four bytes, most significant first.
			Assert.Equal(Encoding.ASCII.GetBytes("nnbaaa\0\0\0\u0003"), File.ReadAllBytes(Path.Combine(Dir, "i.bwt")));
		}

		[Fact]
		public void Ubwt_RestoresTextFromEachIndexForm()
		{
			File.WriteAllText(Path.Combine(Dir, "b[3].bwt"), "nnbaaa");
			Assert.Equal(0, Run("-ubwt -i b[3].bwt -o d.txt -id 3").Code);
			Assert.Equal("banana", File.ReadAllText(Path.Combine(Dir, "d.txt")));
			Assert.Equal(0, Run("-ubwt -i b[3].bwt -o n.txt -in").Code);
			Assert.Equal("banana", File.ReadAllText(Path.Combine(Dir, "n.txt")));

			// Without -i and -o the data goes through standard input and output, so the sorted
			// bytes and their appended index are fed straight back to -ubwt.
			var Sorted = Run("-bwt -ii", Encoding.ASCII.GetBytes("banana"));
			Assert.Equal(0, Sorted.Code);
			var Back = Run("-ubwt -ii", Sorted.Out);
			Assert.Equal(0, Back.Code);
			Assert.Equal("banana", Encoding.ASCII.GetString(Back.Out));
		}

		[Fact]
		public void TimeAndStatistics_ArePrinted()
		{
			WriteBanana();
			Assert.Matches(@"^\d+\.\d+$", Text(Run("-bwt -i in.txt -o t.bwt -ii -t").Out));
			string Stat = Text(Run("-bwt -i in.txt -o s.bwt -ii -stat").Out);
			Assert.Contains("Step:", Stat);
			Assert.Contains("Total time:", Stat);
			Assert.Matches(@"^\d+\.\d+$", Text(Run("-ubwt -i t.bwt -o t.txt -ii -t").Out));
		}

		[Fact]
		public void NoMode_PrintsHelp()
		{
			var R = Run("");
			Assert.Equal(0, R.Code);
			Assert.Contains("Usage for sorting", Text(R.Out));
			Assert.Contains("Usage for desorting", Text(R.Out));
		}

		[Fact]
		public void Errors_ExitWithTheirCodes()
		{
			WriteBanana();
			Assert.Equal(1, Run("-bwt -i in.txt").Code);
			Assert.Equal(2, Run("-bwt -i missing.txt -o x.bwt -ii").Code);
			// -in needs the index in brackets in the file name, and in.txt has none.
			Assert.Equal(1, Run("-ubwt -i in.txt -o x.txt -in").Code);
			Assert.Equal(1, Run("-ubwt -i in.txt -o x.txt -id zz").Code);
		}
	}
}
