/*
 * xUnit tests for the Zip wrapper, run against fixture trees built in a per-test temporary folder.
 * xUnit creates a new instance for each test, so every test gets its own folder, created in the
 * constructor and deleted in Dispose. Several tests end with File.Create on an archive path. It
 * opens the file without sharing, so it checks that the wrapper released its handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace ZipWrapper.Tests
{
	public class ZipTests : IDisposable
	{
		/// <summary>
		/// The random name keeps instances apart, so tests never see each other's files.
		/// </summary>
		private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public ZipTests()
		{
			Directory.CreateDirectory(_dir);
		}

		public void Dispose()
		{
			// The recursive delete clears every fixture and extraction output a test left behind.
			Directory.Delete(_dir, true);
		}

		/// <summary>
		/// Makes a folder holding a.txt and sub/b.txt and returns its path
		/// </summary>
		private string MakeTree()
		{
			string folder = Path.Combine(_dir, "data");
			Directory.CreateDirectory(Path.Combine(folder, "sub"));
			File.WriteAllText(Path.Combine(folder, "a.txt"), "alpha");
			File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "beta");
			return folder;
		}

		private string PackTree()
		{
			string zipName = Path.Combine(_dir, "sample.zip");
			new Zip().CreateZip(zipName, MakeTree());
			return zipName;
		}

		private string WriteText()
		{
			string text = Path.Combine(_dir, "text.txt");
			File.WriteAllText(text, "not a zip");
			return text;
		}

		[Fact]
		public void CreateZip_PacksTreeRelativeToPath_OneEventAFile()
		{
			Zip zip = new Zip();
			List<int> percentages = new List<int>();
			zip.ExtractProgress += (s, e) => percentages.Add(e.Percentage);
			MemoryStream ms = new MemoryStream();
			// The relative path checks that entry names come out relative to the packed folder,
			// not to the working directory.
			zip.CreateZip(ms, Path.GetRelativePath(Environment.CurrentDirectory, MakeTree()));

			List<string> names = new List<string>();
			using (ZipFile zf = new ZipFile(new MemoryStream(ms.ToArray())))
			{
				foreach (ZipEntry ze in zf)
					names.Add(ze.Name);
			}
			names.Sort();
			Assert.Equal(new[] { "a.txt", "sub/b.txt" }, names);
			// Two files give one event each: 1 of 2 is 50 percent and 2 of 2 is 100 percent.
			Assert.Equal(new[] { 50, 100 }, percentages);
		}

		[Fact]
		public void Open_ByNameFileInfoOrLocation_ClosesPreviousAndThrowsForBadFile()
		{
			string first = PackTree();
			string second = Path.Combine(_dir, "second.zip");
			File.Copy(first, second);

			Zip zip = new Zip(first);
			// Switching to the copy must close first, so truncating it next succeeds, and the
			// lookup reads from second.
			zip.ZipLocation = second;
			File.Create(first).Dispose();
			Assert.True(zip.ContainsFile("a.txt"));
			zip.Close();
			using (Zip byInfo = new Zip(new FileInfo(second)))
				Assert.True(byInfo.ContainsFile("sub/b.txt"));
			Assert.Throws<FileNotFoundException>(() => new Zip(Path.Combine(_dir, "missing.zip")));
			// A text file raises the library's ZipException, not the wrapper's own type that
			// ExtractAll throws.
			Assert.Throws<ICSharpCode.SharpZipLib.Zip.ZipException>(() => new Zip().ZipLocation = WriteText());
		}

		[Fact]
		public void IsValidZip_TrueForZip_FalseForTextOrMissing()
		{
			Zip zip;
			Assert.True(Zip.IsValidZip(new FileInfo(PackTree()), out zip));
			Assert.True(zip.ContainsFile("sub/b.txt"));
			zip.Dispose();
			Assert.False(Zip.IsValidZip(new FileInfo(WriteText()), out zip));
			// On failure the out parameter is null, so there is nothing to dispose.
			Assert.Null(zip);
			// A missing file counts as invalid rather than throwing.
			Assert.False(Zip.IsValidZip(new FileInfo(Path.Combine(_dir, "missing.zip"))));
		}

		[Fact]
		public void IsValidZip_LeavesCheckedFileUnlocked()
		{
			string zipName = PackTree();

			Assert.True(Zip.IsValidZip(new FileInfo(zipName)));
			File.Create(zipName).Dispose();
		}

		[Fact]
		public void ContainsFile_IgnoresCase()
		{
			using (Zip zip = new Zip(PackTree()))
			{
				Assert.True(zip.ContainsFile("SUB/B.TXT"));
				Assert.False(zip.ContainsFile("c.txt"));
			}
		}

		[Fact]
		public void ReadEntry_AsTextOrIntoStream_AbsentNameThrows()
		{
			string zipName = PackTree();
			using (Zip zip = new Zip(zipName))
			using (ZipFile zf = new ZipFile(zipName))
			{
				Assert.Equal("alpha", zip.FileContents("a.txt"));
				MemoryStream ms = new MemoryStream();
				// The three-byte buffer is smaller than the four-byte entry, so the copy needs
				// more than one read.
				zip.ExtractFile(zf.GetEntry("sub/b.txt"), ms, new byte[3]);
				Assert.Equal("beta", System.Text.Encoding.ASCII.GetString(ms.ToArray()));
				Assert.Throws<FileNotFoundException>(() => zip.FileContents("c.txt"));
			}
		}

		[Fact]
		public void ExtractAll_WritesTree_OneEventAnEntry_ClosesArchive()
		{
			string zipName = PackTree();
			// Neither out nor deeper exists yet, so ExtractAll must create both.
			DirectoryInfo target = new DirectoryInfo(Path.Combine(_dir, "out", "deeper"));
			Zip zip = new Zip(zipName);
			List<string> events = new List<string>();
			zip.ExtractProgress += (s, e) => events.Add(e.CurrentIndex + "/" + e.TotalEntries + " " + e.EntryName);

			zip.ExtractAll(target);

			Assert.Equal("alpha", File.ReadAllText(Path.Combine(target.FullName, "a.txt")));
			Assert.Equal("beta", File.ReadAllText(Path.Combine(target.FullName, "sub", "b.txt")));
			// Sorting removes any dependence on event order, and the indexes run from 1 to the
			// total.
			events.Sort();
			Assert.Equal(new[] { "1/2 a.txt", "2/2 sub/b.txt" }, events);
			// No Close is called, so ExtractAll itself must release the archive.
			File.Create(zipName).Dispose();
		}

		[Fact]
		public void ExtractAll_RefusesEntryOutsideFolder()
		{
			string zipName = Path.Combine(_dir, "evil.zip");
			using (ZipOutputStream zos = new ZipOutputStream(File.Create(zipName)))
			{
				// This entry name climbs one level above whatever target folder it is extracted
				// into.
				zos.PutNextEntry(new ZipEntry("../outside.txt"));
				zos.Write(new byte[] { 65 }, 0, 1);
			}
			Zip zip = new Zip(zipName);

			Assert.Throws<ZipWrapper.ZipException>(() => zip.ExtractAll(new DirectoryInfo(Path.Combine(_dir, "out"))));
			// _dir/out/../outside.txt resolves to _dir/outside.txt, which must not have been
			// written.
			Assert.False(File.Exists(Path.Combine(_dir, "outside.txt")));
		}

		[Fact]
		public void Percentage_Truncates_ZeroForNoEntries()
		{
			// 3 of 8 is 37.5, truncated to 37. A zero total gives 0 instead of dividing by zero.
			Assert.Equal(37, new Zip.ExtractProgressEventArgs(3, 8, "x").Percentage);
			Assert.Equal(53, new Zip.ExtractProgressEventArgs(53, 100, "x").Percentage);
			Assert.Equal(0, new Zip.ExtractProgressEventArgs(0, 0, "x").Percentage);
		}

		[Fact]
		public void CloseAndDispose_ReleaseArchive()
		{
			string closed = PackTree();
			string disposed = Path.Combine(_dir, "disposed.zip");
			File.Copy(closed, disposed);

			new Zip(closed).Close();
			new Zip(disposed).Dispose();
			// Both calls succeed only if Close and Dispose each let go of their file.
			File.Create(closed).Dispose();
			File.Create(disposed).Dispose();
		}
	}
}
