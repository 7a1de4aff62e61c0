/*
 * Captures whether a file exists, plus its length and last UTC write time, as a value; FromPath
 * fills it, and Key turns it into a comparable text token.
 */
using System;
using System.Globalization;
using System.IO;

namespace Sheets {
   public struct FileSnapshot
   {
      public bool Exists;
      public long Size;
      public DateTime WrittenUtc;

      public static FileSnapshot FromPath(string path)
      {
         try {
            if (string.IsNullOrWhiteSpace(path)) return default(FileSnapshot);
            var fi = new FileInfo(path);
            if (!fi.Exists) return default(FileSnapshot);
            return new FileSnapshot { Exists = true, Size = fi.Length, WrittenUtc = fi.LastWriteTimeUtc };
         }
         catch { return default(FileSnapshot); }
      }

      public string Key
      {
         // Size 2048 with tick count T gives "2048#T"; a snapshot of a missing file gives null.
         get { return Exists ? Size.ToString(CultureInfo.InvariantCulture) + "#" + WrittenUtc.Ticks.ToString(CultureInfo.InvariantCulture) : null; }
      }
   }
}
