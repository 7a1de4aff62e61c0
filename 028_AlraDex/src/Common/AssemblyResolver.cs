/*
 * Hooks AppDomain assembly resolution exactly once, so that dependencies can be served from a
 * library folder under HomeFolder. A request is matched by simple name, case-insensitively, and
 * served from the cache or from a file built from the name and a resource extension. Either source
 * is returned only when IsCompatible accepts it, and all state is guarded by a single lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB;

namespace Common
{
  public static class AssemblyResolver
  {
    private const string LibFolder = "lib";

    private static readonly object Gate = new object();

    private static readonly Dictionary<string, Assembly> Loaded = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

    private static bool _installed;

    public static string HomeFolder
    {
      get
      {
        try
        {
          // The folder beside this assembly combined with a resource name; when the location
          // cannot be read, the bare resource name is used as a relative path.
          return Path.Combine(Path.GetDirectoryName(typeof(AssemblyResolver).Assembly.Location) ?? string.Empty, kz.TextResources.i());
        }
        catch
        {
          return kz.TextResources.i();
        }
      }
    }

    public static void Install()
    {
      lock (Gate)
      {
        // The flag makes repeated Install calls harmless, so the handler is never added twice.
        if (_installed)
        {
          return;
        }
        _installed = true;
        AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Resolve);
      }
    }

    private static Assembly Resolve(object aa, ResolveEventArgs ab)
    {
      try
      {
        AssemblyName ac = new AssemblyName(ab.Name);
        string ad = ac.Name;
        if (string.IsNullOrEmpty(ad))
        {
          return null;
        }
        lock (Gate)
        {
          Assembly ah;
          if (Loaded.TryGetValue(ad, out ah))
          {
            // A cached assembly that does not fit this request yields null rather than loading a
            // second copy.
            return IsCompatible(ac, ah.GetName()) ? ah : null;
          }
          string ai = Path.Combine(HomeFolder, kz.TextResources.J(), ad + kz.TextResources.j());
          if (!File.Exists(ai))
          {
            return null;
          }
          if (!IsCompatible(ac, AssemblyName.GetAssemblyName(ai)))
          {
            return null;
          }
          Assembly aj = Assembly.LoadFrom(ai);
          Loaded[ad] = aj;
          return aj;
        }
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Compatible when the requested version is not newer than the offered one and, when both sides
    /// carry a public key token, the tokens match byte for byte: a request for 2.1 against 2.0
    /// fails, while 1.0 against 2.0 passes.
    /// </summary>
    public static bool IsCompatible(AssemblyName aa, AssemblyName ab)
    {
      if (aa == null || ab == null)
      {
        return false;
      }
      if (aa.Version != (Version)null && ab.Version != (Version)null && aa.Version > ab.Version)
      {
        return false;
      }
      byte[] ac = aa.GetPublicKeyToken();
      byte[] ad = ab.GetPublicKeyToken();
      if (ac != null && ac.Length != 0 && ad != null && ad.Length != 0)
      {
        if (ac.Length != ad.Length)
        {
          return false;
        }
        for (int ae = 0; ae < ac.Length; ae++)
        {
          if (ac[ae] != ad[ae])
          {
            return false;
          }
        }
      }
      return true;
    }
  }
}
