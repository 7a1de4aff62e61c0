/*
 * Discovers ribbon modules: it loads every file that matches a resource pattern in a folder under
 * HomeFolder, in ordinal name order. Every concrete IRibbonModule type that Activator can
 * construct becomes an instance. Each problem is recorded as a short text in Failures instead of
 * stopping the scan. Failures and Count are reset on every call, and the result is sorted by Order
 * and then by Name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using AlraDex.Core;

namespace Common
{
  public static class AddinLoader
  {
    private const string Folder = "modules";

    public static List<string> Failures { get; } = new List<string>();

    public static int Count { get; private set; }

    public static List<IRibbonModule> LoadAddins()
    {
      Failures.Clear();
      Count = 0;
      List<IRibbonModule> aa = new List<IRibbonModule>();
      string ab = System.IO.Path.Combine(global::Common.AssemblyResolver.HomeFolder, kz.TextResources.P());
      if (!Directory.Exists(ab))
      {
        Failures.Add(kz.TextResources.p() + ab + kz.TextResources.Q());
        return aa;
      }
      string[] ac;
      try
      {
        ac = Directory.GetFiles(ab, kz.TextResources.q());
      }
      catch (Exception ad)
      {
        Failures.Add(kz.TextResources.R() + ab + kz.TextResources.r() + Describe(ad));
        return aa;
      }
      // Ordinal sorting makes the load order the same whatever order the file system lists the
      // files in.
      foreach (string ag in ac.OrderBy(af => af, StringComparer.Ordinal))
      {
        Assembly ah;
        Type[] ai;
        try
        {
          ah = Assembly.LoadFrom(ag);
        }
        catch (Exception aj)
        {
          Failures.Add(FileName(ag) + kz.TextResources.S() + Describe(aj));
          continue;
        }
        // Counts every assembly that loaded, even if scanning its types fails afterwards.
        Count++;
        try
        {
          ai = ah.GetTypes();
        }
        catch (ReflectionTypeLoadException au)
        {
          // On a partial type load, the types that did resolve are still scanned, and the file is
          // also noted as a failure.
          ai = au.Types.Where(at => at != null).ToArray();
          Failures.Add(FileName(ag) + kz.TextResources.s());
        }
        catch (Exception ak)
        {
          Failures.Add(FileName(ag) + kz.TextResources.T() + Describe(ak));
          continue;
        }
        foreach (Type an in ai)
        {
          if (!an.IsAbstract && !an.IsInterface && typeof(IRibbonModule).IsAssignableFrom(an))
          {
            try
            {
              IRibbonModule ao = Activator.CreateInstance(an) as IRibbonModule;
              if (ao != null)
              {
                aa.Add(ao);
              }
            }
            catch (Exception ap)
            {
              Failures.Add(FileName(ag) + kz.TextResources.t() + an.Name + kz.TextResources.U() + Describe(ap));
            }
          }
        }
      }
      // A module whose Order getter throws sorts last, and one whose Name getter throws sorts as
      // an empty name.
      return aa.OrderBy(GetOrder).ThenBy(GetName, StringComparer.CurrentCulture).ToList();
    }

    private static int GetOrder(IRibbonModule aa)
    {
      try
      {
        return aa.Order;
      }
      catch
      {
        return int.MaxValue;
      }
    }

    private static string GetName(IRibbonModule aa)
    {
      try
      {
        return aa.Name ?? string.Empty;
      }
      catch
      {
        return string.Empty;
      }
    }

    private static string FileName(string aa)
    {
      return System.IO.Path.GetFileNameWithoutExtension(aa);
    }

    private static string Describe(Exception aa)
    {
      string ab = RevitErrors.Explain(aa) ?? string.Empty;
      // Texts over 200 characters are cut to 200 and followed by a resource suffix.
      if (ab.Length <= 200)
      {
        return ab;
      }
      return ab.Substring(0, 200) + kz.TextResources.u();
    }
  }
}
