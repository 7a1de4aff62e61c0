/*
 * Appends timestamped lines to a log file under the profile folder. A single lock covers directory
 * creation, trimming and writing, and every IO error is swallowed so that logging cannot break a
 * caller. When the file grows past the limit, it keeps only the newer half of its lines.
 */
using System;
using System.IO;
using System.Text;

namespace AlraDex.Core
{
  public static partial class Diagnostics
  {
    /// <summary>
    /// 128 KiB; the check runs before each append, so the file may end up slightly above the limit.
    /// </summary>
    private const long LimitBytes = 131072L;

    private static readonly object Gate = new object();

    public static string Path => ProfileFolder.PathOf(new string[]
            {
			kz.TextResources.K()        }
        );

    public static void Line(string aa)
    {
      if (string.IsNullOrWhiteSpace(aa))
      {
        return;
      }
      try
      {
        lock (Gate)
        {
          string af = Path;
          string ad = System.IO.Path.GetDirectoryName(af);
          if (!string.IsNullOrEmpty(ad))
          {
            Directory.CreateDirectory(ad);
          }
          TrimIfTooLarge(af);
          File.AppendAllText(af, DateTime.Now.ToString(kz.TextResources.k()) + kz.TextResources.L() + aa + Environment.NewLine, Encoding.UTF8);
        }
      }
      catch { }
    }

    private static void TrimIfTooLarge(string aa)
    {
      try
      {
        FileInfo ab = new FileInfo(aa);
        if (!ab.Exists || ab.Length <= LimitBytes)
        {
          return;
        }
        string[] ac = File.ReadAllLines(aa, Encoding.UTF8);
        // Integer division keeps the newer half: for nine lines, the last four are kept.
        string[] ad = new string[ac.Length / 2];
        System.Array.Copy(ac, ac.Length - ad.Length, ad, 0, ad.Length);
        File.WriteAllLines(aa, ad, Encoding.UTF8);
      }
      catch { }
    }
  }
}
