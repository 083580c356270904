using System.Collections.Generic;
using System.IO;

namespace AppPatcher.Helpers
{
	public static class IoHelper
	{
		/// <summary>
		/// Lists every file under path, subfolders included
		/// </summary>
		public static List<FileInfo> ListFiles(string path)
		{
			return new List<FileInfo>(new DirectoryInfo(path).GetFiles("*", SearchOption.AllDirectories));
		}
	}
}
