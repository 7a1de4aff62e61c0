/*
 * Resolves the root folder for profile files. An environment variable, named by a resource text,
 * overrides it when its value normalizes to an absolute drive or network path; otherwise the root
 * is a resource-named folder under the roaming application data folder. Each new raw override
 * value is logged once, and PathOf builds paths under the root.
 */
using System;
using System.IO;

namespace AlraDex.Core
{
  public static class ProfileFolder
  {
    public const string OverrideVariable = "ALRADEX_PROFILE_DIR";

    /// <summary>
    /// Set before logging, because Diagnostics.Line resolves its own path through Root again; the
    /// re-entrant call sees the same value and skips reporting, which stops the recursion.
    /// </summary>
    private static string _reported;

    public static string Root
    {
      get
      {
        string aa = (System.Environment.GetEnvironmentVariable(kz.TextResources.v()) ?? string.Empty).Trim();
        if (aa.Length > 0)
        {
          string ab = NormalizeRootPath(aa);
          Report(aa, ab);
          if (ab != null)
          {
            return ab;
          }
        }
        return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), kz.TextResources.i());
      }
    }

    internal static string NormalizeRootPath(string aa)
    {
      if (string.IsNullOrWhiteSpace(aa))
      {
        return null;
      }
      aa = aa.Trim();
      // Only a drive form such as "D:\x" or a network form starting with two separators is
      // accepted, so relative paths are rejected.
      bool af = aa.Length >= 3 && char.IsLetter(aa[0]) && aa[1] == ':' && IsSeparator(aa[2]);
      // Device prefixes such as "\\?" and "\\." are rejected, and so is a third leading separator.
      bool ab = aa.Length > 2 && IsSeparator(aa[0]) && IsSeparator(aa[1]) && aa[2] != '?' && aa[2] != '.' && !IsSeparator(aa[2]);
      if (!af && !ab)
      {
        return null;
      }
      try
      {
        string ac = System.IO.Path.GetFullPath(aa);
        string ad = ac.TrimEnd(new char[] { '\\', '/' });
        // Trailing separators are trimmed unless too little would remain: "C:\" stays as is,
        // because "C:" has only two characters.
        if (ad.Length >= 3)
        {
          return ad;
        }
        return ac;
      }
      catch
      {
        return null;
      }
    }

    private static bool IsSeparator(char aa)
    {
      if (aa != '\\')
      {
        return aa == '/';
      }
      return true;
    }

    private static void Report(string aa, string ab)
    {
      if (string.Equals(_reported, aa, StringComparison.Ordinal))
      {
        return;
      }
      _reported = aa;
      Diagnostics.Line((ab != null) ? (kz.TextResources.w() + ab) : (kz.TextResources.W() + aa));
    }

    public static string PathOf(params string[] parts)
    {
      string[] aa = new string[parts.Length + 1];
      aa[0] = Root;
      System.Array.Copy(parts, 0, aa, 1, parts.Length);
      return System.IO.Path.Combine(aa);
    }
  }
}
