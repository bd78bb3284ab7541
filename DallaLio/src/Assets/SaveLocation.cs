/*
 * Maps bare file names to paths inside a fixed folder under the user's personal documents folder,
 * where save files can be checked for, opened and deleted. Each public method resolves its path
 * through BuildPath, so even a FileExists check creates the folder when it is missing.
 */
using System;
using System.IO;

namespace DallaLio.Assets
{
	public static class SaveLocation
	{
		private const string SaveFolder = @"Saved Games\Procyon";

		/// <summary>
		/// Creates the folder under the user's documents on first use, so callers can open files
		/// without checking.
		/// </summary>
		private static string BuildPath(string filename)
		{
			string documentsLocation = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			string saveDirectory = Path.Combine(documentsLocation, SaveFolder);

			if (!System.IO.Directory.Exists(saveDirectory))
			{
				System.IO.Directory.CreateDirectory(saveDirectory);
			}

			return Path.Combine(documentsLocation, SaveFolder, filename);
		}

		public static bool FileExists(string filename)
		{
			string path = BuildPath(filename);
			return File.Exists(path);
		}

		public static FileStream OpenFile(string filename, FileMode mode)
		{
			string path = BuildPath(filename);
			// The caller owns the returned stream and must dispose it.
			return new FileStream(path, mode);
		}

		public static void DeleteFile(string filename)
		{
			string path = BuildPath(filename);
			// File.Delete does nothing when the file is absent.
			File.Delete(path);
		}
	}
}
