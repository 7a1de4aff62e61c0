/*
 * Remembers the last update version for which the "available" notice was shown, using a text file
 * in UpdaterConfig.Dir. AlreadyShown compares the trimmed file text ordinally and returns false on
 * any error; MarkShown overwrites the file and ignores failures.
 */
using System;
using System.IO;

namespace AlraDex.Updater
{
	internal static class AvailableUpdateNotice
	{
		private static string Path_
		{
			get
			{
				return System.IO.Path.Combine(UpdaterConfig.Dir, "available-notified.txt");
			}
		}

		public static bool AlreadyShown(string version)
		{
			try
			{
				return File.Exists(Path_) && string.Equals(File.ReadAllText(Path_).Trim(), version, StringComparison.Ordinal);
			}
			catch
			{
				return false;
			}
		}

		public static void MarkShown(string version)
		{
			try
			{
				Directory.CreateDirectory(UpdaterConfig.Dir);
				File.WriteAllText(Path_, version ?? string.Empty);
			}
			catch
			{
			}
		}
	}
}
