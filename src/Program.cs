/*
 * Overwrites fixed-size regions of an existing container file with the bytes of files from a
 * source directory, following a text table. Main reads the table, skips blank and '#' lines, and
 * turns each remaining line into an InsertionRule. It then applies the rules in table order
 * against the same container. A rule writes only when its mode is "bin" and its region fits inside
 * the container's current length, so overlapping regions end up holding the later rule's bytes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FilePartRewriter
{
	class Program
	{
		static void Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.WriteLine("Usage args: <container_file_path> <insertiontable_path> <source_dir_path>");
				Console.ReadKey();
				return;
			}

			Console.Write("Startup args: ");
			for (int i = 0; i < args.Length; i++)
			{
				Console.Write(args[i] + (i < args.Length - 1 ? "\t" : string.Empty));
			}
			Console.WriteLine("\n");

			string[] text_lines = File.ReadAllLines(args[1], Encoding.UTF8);

			/// Parsing table
			List<InsertionRule> table = new List<InsertionRule>();
			for (int i = 0; i < text_lines.Length; i++)
			{
				string line = text_lines[i].TrimStart();
				if (string.IsNullOrEmpty(line) || line.StartsWith("#"))
					continue;
				table.Add(new InsertionRule(line));
			}

			/// Actually processing rules
			for (int i = 0; i < table.Count; i++)
			{
				table[i].InsertInto(args[0], args[2]);
			}
		}
	}

	class InsertionRule
	{
		public uint BlockAddr;
		public uint BlockSize;
		public string RipMode;
		public string TargetPath;
		public InsertionRule(string line)
		{
			// Fields are split on commas or tabs with empty entries dropped, so a line needs at
			// least four fields, e.g. "0x10,0x20,bin,a.dat".
			string[] parts = line.Split(new char[] { ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			byte[] part1 = HexStringToByteFastest(parts[0].Trim(), 8);
			// The hex is left-padded to 8 digits and decoded most-significant byte first.
			// Reversing it feeds BitConverter little-endian order: "1A2" becomes 000001A2, giving
			// bytes 00 00 01 A2, reversed to A2 01 00 00, which reads as 0x1A2.
			Array.Reverse(part1);
			byte[] part2 = HexStringToByteFastest(parts[1].Trim(), 8);
			Array.Reverse(part2);

			BlockAddr = BitConverter.ToUInt32(part1, 0);
			BlockSize = BitConverter.ToUInt32(part2, 0);
			RipMode = parts[2];
			TargetPath = parts[3];
		}
		public void InsertInto(string container_path, string source_dir)
		{
			string path = CombinePaths(source_dir, TargetPath);

			if (RipMode.ToLower() != "bin")
			{
				Console.WriteLine("Skipping file " + path + ", since it's insertion mode set to something else than 'bin'.");
				return;
			}

			if (!File.Exists(path))
			{
				Console.WriteLine("Can't locate file " + path);
				return;
			}

			byte[] payload = File.ReadAllBytes(path);
			// Shorter payloads are zero-padded to exactly BlockSize, so the whole block is
			// overwritten: a 3-byte file with size 8 writes 3 bytes plus 5 zeros.
			if (payload.Length < BlockSize)
				Array.Resize(ref payload, (int)BlockSize);

			if (payload.Length > BlockSize)
			{
				Console.WriteLine(path + " size is greater than specified on " + (payload.Length - BlockSize) + " bytes.");
				return;
			}

			FileStream fs = null;
			try
			{
				fs = new FileStream(container_path, FileMode.Open, FileAccess.Write);
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				return;
			}

			// The sum is taken as long so address plus size cannot wrap around uint; a region
			// ending exactly at the file end is still accepted.
			if (((long)BlockAddr + BlockSize) > fs.Length)
			{
				Console.WriteLine("Skipping file " + path + ", since it's insertion will increase container size.");
				fs.Close();
				return;
			}

			fs.Position = BlockAddr;
			fs.Write(payload, 0, payload.Length);
			fs.Close();
		}
		public string CombinePaths(string p1, string p2)
		{
			while (p1.EndsWith("\\") || p1.EndsWith("/"))
				p1 = p1.Remove(p1.Length - 1);

			while (p2.StartsWith("\\") || p2.StartsWith("/"))
				p2 = p2.Remove(0, 1);

			while (p2.EndsWith("\\") || p2.EndsWith("/"))
				p2 = p2.Remove(p2.Length - 1);

			// Joins with the platform's directory separator, after trimming separators from both
			// sides of the join.
			return p1 + Path.DirectorySeparatorChar + p2;
		}
		public byte[] HexStringToByteFastest(string hex, int extend_to_this_amount_of_characters = 0)
		{
			// The "0x" prefix is optional and case-insensitive. Padding only lengthens, so longer
			// strings keep all their digits.
			string str = hex.ToLower().StartsWith("0x") ? hex.Substring(2) : hex;

			if (extend_to_this_amount_of_characters > 0)
				while (str.Length < extend_to_this_amount_of_characters)
					str = "0" + str;

			if (str.Length % 2 == 1)
				throw new Exception("The binary key cannot have an odd number of digits");

			byte[] arr = new byte[str.Length >> 1];

			for (int i = 0; i < (str.Length >> 1); ++i)
			{
				arr[i] = (byte)((GetHexVal(str[i << 1]) << 4) + (GetHexVal(str[(i << 1) + 1])));
			}

			return arr;
		}
		public int GetHexVal(char hex)
		{
			int val = hex;
			// Subtracts 48 for '0'-'9' (below 58), 55 for 'A'-'F' (below 97) and 87 for 'a'-'f';
			// e.g. 'C' is 67-55=12.
			return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
		}
		public override string ToString()
		{
			return BlockAddr + "\t" + BlockSize + "\t" + RipMode + "\t" + TargetPath;
		}
	}
}
