/*
 * Exposes the product name and a version string that is read once and then cached. The
 * informational version is preferred, with any suffix after '+' removed; otherwise Major, Minor
 * and Build of the assembly version are used; otherwise a resource fallback.
 */
using System;

namespace Common
{
  public static class ProductInfo
  {
    public const string Name = "AlraDex";

    private static string _version;

    public static string Version
    {
      get
      {
        if (_version == null)
        {
          _version = ReadVersion();
        }
        return _version;
      }
    }

    private static string ReadVersion()
    {
      try
      {
        System.Reflection.Assembly aa = typeof(ProductInfo).Assembly;
        System.Reflection.AssemblyInformationalVersionAttribute ab = (System.Reflection.AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(aa, typeof(System.Reflection.AssemblyInformationalVersionAttribute));
        if (ab != null && !string.IsNullOrEmpty(ab.InformationalVersion))
        {
          string ad = ab.InformationalVersion;
          // For "1.4.2+abc" this gives "1.4.2"; a '+' at index 0 is not stripped.
          int ae = ad.IndexOf('+');
          if (ae > 0)
          {
            ad = ad.Substring(0, ae);
          }
          return ad.Trim();
        }

        System.Version ac = aa.GetName().Version;
        if (ac != (System.Version)null)
        {
          return ac.Major.ToString() + kz.TextResources.G() + ac.Minor.ToString() + kz.TextResources.G() + ac.Build.ToString();
        }
      }
      catch { }
      return kz.TextResources.V();
    }
  }
}
