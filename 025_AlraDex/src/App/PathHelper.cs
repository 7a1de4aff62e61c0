/*
 * Filters user-supplied paths, turning away blanks, text with a table-defined token or prefix,
 * unrooted paths and paths the framework cannot resolve. Only accepted paths go into a
 * case-insensitive, deduplicated list. Other helpers build log file names from a sanitized name
 * and an invariant-formatted timestamp, and find a free file name by trying numbered suffixes and
 * then a short GUID fragment. DescribeError maps common file-system exceptions to table messages
 * and hands everything else to RevitErrors.Explain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Strings;

#nullable disable
namespace App
{
  public static class PathHelper
  {
    public static bool IsUsablePath(string path)
    {
      string str = (path ?? string.Empty).Trim();
      // The token and the four prefixes come from the string table and are compared after
      // trimming; any hit rejects the path before the file system is touched.
      if (str.Length == 0 || str.IndexOf(StringTable.GetString576(), StringComparison.Ordinal) >= 0 || str.StartsWith(StringTable.GetString544(), StringComparison.OrdinalIgnoreCase) || str.StartsWith(StringTable.GetString661(), StringComparison.OrdinalIgnoreCase) || str.StartsWith(StringTable.GetString662(), StringComparison.OrdinalIgnoreCase) || str.StartsWith(StringTable.GetString663(), StringComparison.OrdinalIgnoreCase))
        return false;
      try
      {
        // Relative paths fail IsPathRooted. GetFullPath throws on malformed text, which the catch
        // turns into false.
        return Path.IsPathRooted(str) && Path.GetFullPath(str).Length > 0;
      }
      catch
      {
        return false;
      }
    }

    public static string GetDirectoryOfFile(string path)
    {
      if (!PathHelper.IsUsablePath(path))
        return (string) null;
      try
      {
        // Returns null unless the file exists right now. The directory comes from the full path,
        // so "C:\a\..\b\f.txt" yields "C:\b".
        return File.Exists(path) ? Path.GetDirectoryName(Path.GetFullPath(path)) : (string) null;
      }
      catch
      {
        return (string) null;
      }
    }

    public static List<string> CollectPaths(string primary, string fallback, string extra)
    {
      PathHelper.PathCollection paths;
      paths.list = new List<string>();
      // The fallback is used only when primary is blank; extra is always considered. For example,
      // primary "C:\A\" and extra "c:\a" produce one entry, "C:\A\".
      if (!string.IsNullOrWhiteSpace(primary))
        PathHelper.AddPath(primary, ref paths);
      else
        PathHelper.AddPath(fallback, ref paths);
      PathHelper.AddPath(extra, ref paths);
      return paths.list;
    }

    public static string BuildLogName(string name, DateTime time)
    {
      // A blank name is replaced by a table default. The name passes through SanitizeFileName, so
      // it is capped at 60 characters before the prefix, timestamp and suffix are added.
      return StringTable.GetString664() + PathHelper.SanitizeFileName(string.IsNullOrWhiteSpace(name) ? StringTable.StringAt138() : name) + StringTable.GetString665() + time.ToString(StringTable.GetString666(), (IFormatProvider) CultureInfo.InvariantCulture) + StringTable.GetString667();
    }

    public static string GetUniqueFilePath(string folder, string fileName, Func<string, bool> exists = null)
    {
      // Defaults to File.Exists; a caller can pass any other predicate for the existence check.
      Func<string, bool> func = exists ?? new Func<string, bool>(File.Exists);
      string path1 = Path.Combine(folder, fileName);
      if (!func(path1))
        return path1;
      string withoutExtension = Path.GetFileNameWithoutExtension(fileName);
      string extension = Path.GetExtension(fileName);
      // Tries suffixes 2 through 999, each wrapped in two table strings. For "report.txt" the
      // first candidate is "report" + delimiter + "2" + delimiter + ".txt".
      for (int index = 2; index < 1000; ++index)
      {
        string path2 = Path.Combine(folder, withoutExtension + StringTable.GetString410() + index.ToString((IFormatProvider) CultureInfo.InvariantCulture) + StringTable.GetString411() + extension);
        if (!func(path2))
          return path2;
      }
      // Once all numbered names are taken, the first six characters of a new GUID give a name that
      // is likely free; it is not checked again.
      return Path.Combine(folder, withoutExtension + StringTable.GetString665() + Guid.NewGuid().ToString(StringTable.GetString446()).Substring(0, 6) + extension);
    }

    public static string SanitizeFileName(string name)
    {
      char[] bad = Path.GetInvalidFileNameChars();
      // Each invalid file-name character becomes '_'; a null name becomes an empty string.
      string str = new string(Enumerable.Select<char, char>((IEnumerable<char>) (name ?? string.Empty), (Func<char, char>) (ch => !Enumerable.Contains<char>((IEnumerable<char>) bad, ch) ? ch : '_')).ToArray<char>());
      return str.Length > 60 ? str.Substring(0, 60) : str;
    }

    public static string DescribeError(Exception ex)
    {
      if (ex == null)
        return StringTable.GetString668();
      // DirectoryNotFoundException and PathTooLongException derive from IOException, so they are
      // tested before the general IOException branch to get their own messages.
      if (ex is UnauthorizedAccessException)
        return StringTable.GetString669();
      if (ex is DirectoryNotFoundException)
        return StringTable.GetString670();
      if (ex is PathTooLongException)
        return StringTable.GetString671();
      if (ex is IOException)
      {
        // Two pairs of HResult values map to two table messages. Any other IOException falls
        // through to RevitErrors.Explain.
        if (ex.HResult == -2147024864 || ex.HResult == -2147024863)
          return StringTable.GetString672();
        if (ex.HResult == -2147024784 || ex.HResult == -2147024857)
          return StringTable.GetString673();
      }
      return AlraDex.Core.RevitErrors.Explain(ex);
    }

    private static void AddPath(string path, ref PathHelper.PathCollection paths)
    {
      if (!PathHelper.IsUsablePath(path))
        return;
      var trimmed = path.Trim();
      // The comparison ignores trailing slashes and case, but the stored value keeps the form
      // first added.
      if (Enumerable.Any<string>((IEnumerable<string>) paths.list, existing => string.Equals(existing.TrimEnd('\\', '/'), trimmed.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)))
      {
        return;
      }
      paths.list.Add(trimmed);
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct PathCollection
    {
      public List<string> list;
    }
  }
}
