/*
 * Wraps a SharpZipLib ZipFile to read entries from an archive, extract it to disk and build new
 * archives, reporting progress through one event. Setting ZipLocation, directly or through a
 * constructor, closes any archive already open and opens the new one. The reading methods and
 * ExtractAll all use that open archive, so a location must be set first. ExtractAll closes the
 * archive once it finishes or fails. CreateZip writes all files listed under a folder into a
 * target stream and does not use the open archive.
 */
using System;
using System.Collections.Generic;

using System.Text;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using AppPatcher.Helpers;

namespace ZipWrapper
{
	public class Zip : IDisposable
	{
		public class ExtractProgressEventArgs : EventArgs
		{
			private int _currentIndex;
			public int CurrentIndex
			{
				get { return _currentIndex; }
				set { _currentIndex = value; }
			}

			private long _totalEntries;
			public long TotalEntries
			{
				get { return _totalEntries; }
				set { _totalEntries = value; }
			}

			/// <summary>
			/// Gets the percentage done (0-100)
			/// </summary>
			public int Percentage
			{
				get
				{
					//divide-by-zero is nasty
					if (TotalEntries == 0)
						return 0;

					// The 100L literal makes the product a long, so a large index cannot overflow
					// int; for example, 3 of 8 entries gives 300 / 8 = 37, rounded down.
					return (int)(CurrentIndex * 100L / TotalEntries);
				}
			}
			private string _entryName;
			public string EntryName
			{
				get { return _entryName; }
				set { _entryName = value; }
			}

			public ExtractProgressEventArgs(int currentIndex, long TotalEntries, string entryName)
			{
				_currentIndex = currentIndex;
				_totalEntries = TotalEntries;
				_entryName = entryName;
			}
		}

		/// <summary>
		/// 262144 bytes, the chunk size for every copy loop here.
		/// </summary>
		private const int buffersize = 1024 * 256;
		private ZipFile _zf;
		private string _zipLocation;
		public string ZipLocation
		{
			get { return _zipLocation; }
			set 
			{ 
				// The new location is stored before the old archive is closed and the new one
				// opened, and any error on close is discarded.
				_zipLocation = value;
                if (_zf != null)
                {
                    try
                    {
                        _zf.Close();
                    }
                    catch
                    {
                        //ignored
                    }
                }
                _zf = new ZipFile(value);
			}
		}

		public event EventHandler<ExtractProgressEventArgs> ExtractProgress;
		//method to raise the event
		protected void OnExtractProgress(int currentIndex, long totalCount, string entryName)
		{
			//copy variable (prevents null reference if someone subscribes to event during null check)
			//this is thread safe
			EventHandler<ExtractProgressEventArgs> myEvent = ExtractProgress;

			//check for null references (if no subscribers are attached)
			if (myEvent != null)
			{
				//fire event
				myEvent(this, new ExtractProgressEventArgs(currentIndex, totalCount, entryName));
			}
		}

		public Zip() 
		{}

		public Zip(string filename)
		{
			ZipLocation = filename;
		}

		public Zip(FileInfo File)
		{
			ZipLocation = File.FullName;
		}

		public bool ContainsFile(string filename)
		{
			foreach (ZipEntry ze in _zf)
			{
				// Lowercases both names and scans every entry, unlike the private overload's
				// direct GetEntry lookup; a null filename throws here.
				if (ze.Name.ToLower() == filename.ToLower())
					return true;
			}
			return false;
		}

		/// <summary>
		/// Checks to see if the file exists in the zip, and returns previously openened ZIP entry
		/// </summary>
		private bool ContainsFile(string filename, out ZipEntry ze)
		{
			try
			{
				// Any exception from the lookup, including when no archive is open, is reported as
				// "not found".
				ze = _zf.GetEntry(filename);
				return ze != null;
			}
			catch
			{
				ze = null;
				return false;
			}
		}

		public string FileContents(string filename)
		{
			string result;
			ZipEntry ze;
			if (ContainsFile(filename, out ze))
			{
				using (MemoryStream ms = new MemoryStream())
				{
					byte[] buffer = new byte[buffersize];
					ExtractFile(ze, ms, buffer);
					byte[] data = ms.ToArray();
					// Bytes are decoded as UTF-8, which reads plain ASCII text unchanged.
					result = (new System.Text.UTF8Encoding()).GetString(data, 0, data.Length);
				}
			}
			else
			{
				throw new FileNotFoundException(filename);
			}
			return result;
		}

		/// <summary>
		/// Copies the entry's decompressed bytes into s, one buffer at a time, until Read returns
		/// 0; the caller owns the buffer, so ExtractAll can reuse one for all entries, and s is
		/// left open.
		/// </summary>
		public void ExtractFile(ZipEntry ze, Stream s, byte[] buffer)
		{
			using (Stream ins = this._zf.GetInputStream(ze))
			{
				int count = 0;

				do
				{
					count = ins.Read(buffer, 0, buffer.Length);
					if (count > 0)
						s.Write(buffer, 0, count);
				}
				while (count > 0);

			}
		}

		public void ExtractAll(DirectoryInfo dir)
		{
			try
			{
				if (!dir.Exists)
					dir.Create();
				int currentIndex = 0;
				byte[] buffer = new byte[buffersize];

				foreach (ZipEntry ze in _zf)
				{
					currentIndex++;
					// Raised before the entry is written, with a 1-based index, so the last entry
					// reports 100 percent.
					OnExtractProgress(currentIndex, _zf.Count, ze.Name);

					if (ze.IsDirectory)
					{
						// For directory entries, a ZipException from GetExtractPath propagates
						// as-is, since it is outside the try.
						DirectoryInfo newdir = new DirectoryInfo(GetExtractPath(dir, ze.Name));
						if (!newdir.Exists)
						{
							try
							{
								newdir.Create();
							}
							catch (Exception)
							{
								throw new ZipException("Creating Directory failed: " + newdir);
							}
						}
					}
					else if (ze.IsFile)
					{
						try
						{
							//Create directory if needed before extracting
							string extractPath = GetExtractPath(dir, ze.Name);
							FileInfo extractfile = new FileInfo(extractPath);
							if (!extractfile.Directory.Exists)
								extractfile.Directory.Create();

							using (FileStream fs = new FileStream(extractPath, FileMode.Create))
							{
								ExtractFile(ze, fs, buffer);
								fs.Close();
							}
						}
						catch (Exception)
						{
							// For files, any failure, including GetExtractPath rejecting the
							// entry, is reported as this exception naming the entry.
							throw new ZipException("Extracting file failed: " + ze.Name);
						}
					}
				}
			}
			catch
			{
				throw;
			}
			finally
			{
				// Runs on success and failure alike, so reading again requires setting ZipLocation
				// anew.
				Close();
			}
		}

		private static string GetExtractPath(DirectoryInfo dir, string entryName)
		{
			string basePath = Path.GetFullPath(dir.FullName);
			// The trailing separator stops a sibling such as C:\output from passing as being
			// inside C:\out.
			if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
				basePath += Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(Path.Combine(basePath, entryName));
			// Example: dir C:\out and entry "../x.txt" resolve to C:\x.txt, which lacks the prefix
			// C:\out\ and is rejected; the prefix check ignores case.
			if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
				throw new ZipException("Entry is outside the target directory: " + entryName);
			return fullPath;
		}

		public static bool IsValidZip(FileInfo fi)
		{
			Zip zipfile;
			if (!IsValidZip(fi, out zipfile))
				return false;
			zipfile.Close();
			return true;
		}

		/// <summary>
		/// Returns true when the archive opens; any exception from opening gives false and a null
		/// zipfile.
		/// </summary>
		public static bool IsValidZip(FileInfo fi, out Zip zipfile)
		{
			try
			{
				// The out parameter receives an open archive that the caller must dispose.
				zipfile = new Zip(fi);
				return true;
			}
			catch
			{
				zipfile = null;
				return false;
			}
		}

		public void Dispose()
		{
			if (_zf != null)
			{
				_zf.Close();
			}
		}

		/// <summary>
		/// Unlike Dispose, swallows every error, including when no archive was ever opened.
		/// </summary>
		public void Close()
		{
			try
			{
				_zf.Close();
			}
			catch
			{ }
		}

		public void CreateZip(string zipName, string path)
		{
			CreateZip(System.IO.File.Create(zipName), path);
			// The location is recorded only after the archive was fully written; it is not opened
			// for reading here.
			_zipLocation = zipName;
		}
		public void CreateZip(Stream targetStream, string path)
		{
			List<FileInfo> listFiles = IoHelper.ListFiles(path);

			ZipEntryFactory entryFactory = new ZipEntryFactory();
			ZipOutputStream zipStream = new ZipOutputStream(targetStream);
			// Strips the full source path from entry names, so entries are stored relative to
			// path.
			ZipNameTransform nameTransform = new ZipNameTransform(Path.GetFullPath(path));

			entryFactory.NameTransform = nameTransform;

			int currentIndex = 0;
			byte[] ReadBuffer = new byte[buffersize];

			foreach (FileInfo currfile in listFiles)
			{
				currentIndex++;
				OnExtractProgress(currentIndex, listFiles.Count, currfile.FullName);
				ZipEntry entry = entryFactory.MakeFileEntry(currfile.FullName);
				zipStream.PutNextEntry(entry);
				
				FileStream fileStream = null;
				try
				{					
					bool keepreading = true;
					fileStream = new FileStream(currfile.FullName, FileMode.Open, FileAccess.Read);
					do
					{
						int readSize = fileStream.Read(ReadBuffer, 0, buffersize);
						if (readSize > 0)
						{
							zipStream.Write(ReadBuffer, 0, readSize);
						}
						else
						{
							keepreading = false;
							// Reached once per file when its data runs out; the entry itself ends
							// at the next PutNextEntry or at Close.
							zipStream.Flush();
						}
					} while (keepreading);
				}
				catch
				{
					// A read failure closes the target stream and rethrows, leaving a partial
					// archive behind.
					targetStream.Close();
					throw;
				}
				finally
				{
					if (fileStream != null)
						fileStream.Close();
				}
			}
			// Finishes the archive and, by SharpZipLib's default stream ownership, also closes
			// targetStream.
			zipStream.Close();
		}
	}

	/// <summary>
	/// Inside this namespace, the name ZipException resolves to this class rather than to
	/// SharpZipLib's type of the same name.
	/// </summary>
	public class ZipException : Exception
	{
		public ZipException(string message) : base(message)
		{ }
	}
}
