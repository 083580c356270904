/*
 * Command-line tool that either packs a folder into a zip, or checks a zip, optionally prints one
 * entry's text and then extracts it. Both paths print each progress event as a percentage and an
 * entry name.
 */
using System;
using System.IO;

namespace ZipWrapper.Example
{
	public class Program
	{
		private static void PrintProgress(object sender, Zip.ExtractProgressEventArgs e)
		{
			Console.WriteLine(e.Percentage + "% " + e.EntryName);
		}

		public static int Main(string[] args)
		{
			if (args.Length == 3 && args[0] == "pack")
			{
				Zip zip = new Zip();
				zip.ExtractProgress += PrintProgress;
				// The usage order is pack <folder> <zip>, so the zip path goes first and the
				// source folder second.
				zip.CreateZip(args[2], args[1]);
				Console.WriteLine("packed " + args[2]);
				return 0;
			}
			if ((args.Length == 3 || args.Length == 4) && args[0] == "unpack")
			{
				Zip z;
				// When this returns true, z holds an open archive that the rest of this branch
				// uses.
				if (!Zip.IsValidZip(new FileInfo(args[1]), out z))
				{
					Console.WriteLine("not a zip: " + args[1]);
					return 1;
				}
				if (args.Length == 4)
				{
					if (z.ContainsFile(args[3]))
						Console.WriteLine(z.FileContents(args[3]));
					else
						Console.WriteLine("no entry: " + args[3]);
				}
				z.ExtractProgress += PrintProgress;
				z.ExtractAll(new DirectoryInfo(args[2]));
				Console.WriteLine("extracted to " + args[2]);
				return 0;
			}
			Console.WriteLine("usage: pack <folder> <zip> | unpack <zip> <folder> [entry]");
			return 1;
		}
	}
}
