/*
 * Runs the built program as a child process against a fresh temporary directory and checks the
 * container file and console output it leaves behind, plus how `InsertionRule` parses hex fields
 * directly. Each test instance gets its own directory, which `Dispose` deletes recursively. `Run`
 * passes relative paths, which the child resolves against that directory as its working directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace FilePartRewriter.Tests
{
	public class ProgramTests : IDisposable
	{
		string dir = Directory.CreateTempSubdirectory().FullName;

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		string Run(params string[] args)
		{
			ProcessStartInfo info = new ProcessStartInfo("dotnet");
			// The assembly that defines `InsertionRule` is the program itself, so it is launched
			// through the `dotnet` host.
			info.ArgumentList.Add(typeof(InsertionRule).Assembly.Location);
			foreach (string arg in args)
				info.ArgumentList.Add(arg);
			info.WorkingDirectory = dir;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			using (Process process = Process.Start(info))
			{
				// Closing stdin keeps the child from blocking if it waits for input.
				process.StandardInput.Close();
				// Stdout is read to the end before `WaitForExit`, so a full pipe buffer cannot
				// stall both processes.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		byte[] Filled(int length)
		{
			// The 0xEE fill shows which bytes were written, including zero padding, and which were
			// left untouched.
			return Enumerable.Repeat((byte)0xEE, length).ToArray();
		}

		[Fact]
		public void PrintsUsageWithFewerThanThreeArguments()
		{
			Assert.Contains("Usage args: <container_file_path> <insertiontable_path> <source_dir_path>", Run("c.bin", "t.txt"));
		}

		[Fact]
		public void InsertsBinFilesZeroPadded()
		{
			Directory.CreateDirectory(Path.Combine(dir, "src"));
			File.WriteAllText(Path.Combine(dir, "src", "a.bin"), "ABC");
			File.WriteAllText(Path.Combine(dir, "src", "b.bin"), "WXYZ");
			File.WriteAllBytes(Path.Combine(dir, "c.bin"), Filled(32));
			// Addresses are hex even without "0x", so "14" is 0x14. "ABC" fills a 6-byte block at
			// offset 4 with three zero bytes after it. Comment and blank lines are ignored, and
			// tab separators and "BIN" are accepted.
			File.WriteAllText(Path.Combine(dir, "t.txt"), "# comment\n\n0x4,6,bin,a.bin\n14\t4\tBIN\tb.bin\n");

			Run("c.bin", "t.txt", "src");

			byte[] expected = Filled(32);
			new byte[] { 0x41, 0x42, 0x43, 0, 0, 0 }.CopyTo(expected, 4);
			new byte[] { 0x57, 0x58, 0x59, 0x5A }.CopyTo(expected, 0x14);
			Assert.Equal(expected, File.ReadAllBytes(Path.Combine(dir, "c.bin")));
		}

		[Fact]
		public void ReportsAndSkipsRulesItCannotApply()
		{
			Directory.CreateDirectory(Path.Combine(dir, "src"));
			File.WriteAllText(Path.Combine(dir, "src", "a.bin"), "AB");
			File.WriteAllText(Path.Combine(dir, "src", "big.bin"), "12345678");
			File.WriteAllBytes(Path.Combine(dir, "c.bin"), Filled(16));
			// The rules have a non-bin mode, a missing source, an 8-byte file in a 4-byte block,
			// and 0xFFFFFFF0 + 0x20 past the 16-byte container.
			File.WriteAllText(Path.Combine(dir, "t.txt"), "0,4,raw,a.bin\n0,4,bin,missing.bin\n0,4,bin,big.bin\nFFFFFFF0,20,bin,a.bin\n");
			string a_path = "src" + Path.DirectorySeparatorChar + "a.bin";

			string output = Run("c.bin", "t.txt", "src");

			Assert.Contains("Skipping file " + a_path + ", since it's insertion mode set to something else than 'bin'.", output);
			Assert.Contains("Can't locate file src" + Path.DirectorySeparatorChar + "missing.bin", output);
			Assert.Contains("big.bin size is greater than specified on 4 bytes.", output);
			Assert.Contains("Skipping file " + a_path + ", since it's insertion will increase container size.", output);
			Assert.Equal(Filled(16), File.ReadAllBytes(Path.Combine(dir, "c.bin")));

			output = Run("none.bin", "t.txt", "src");

			Assert.Contains("Could not find file", output);
			Assert.False(File.Exists(Path.Combine(dir, "none.bin")));
		}

		[Fact]
		public void ParsesHexFieldsAndRejectsOddDigitCounts()
		{
			InsertionRule rule = new InsertionRule("1a2b\t0x10\tbin\tx.bin");
			Assert.Equal(0x1A2Bu, rule.BlockAddr);
			Assert.Equal(16u, rule.BlockSize);

			// The value "123456789" has nine digits.
			Exception e = Assert.Throws<Exception>(() => new InsertionRule("123456789,4,bin,x.bin"));
			Assert.Contains("odd number of digits", e.Message);
		}
	}
}
