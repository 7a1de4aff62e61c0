/*
 * Lists the family files in a folder under HomeFolder and loads a chosen set of them into a
 * document inside one transaction from ApiContext. It returns how many files loaded. The message
 * is set when the input is empty, when the commit fails, or when nothing loaded, and it then holds
 * the first failure lines. Existing families are overwritten, parameter values included.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;

namespace Common
{
  public static class FamilyLoader
  {
    private const string Folder = "families";

    public static string Path_ => Path.Combine(global::Common.AssemblyResolver.HomeFolder, kz.TextResources.l());

    public static List<string> ListFamilyFiles()
    {
      try
      {
        return Directory.Exists(Path_) ? Directory.GetFiles(Path_, kz.TextResources.M()).OrderBy(aa => aa, StringComparer.CurrentCulture).ToList() : new List<string>();
      }
      catch
      {
        return new List<string>();
      }
    }

    public static int LoadFamilies(Document aa, IList<string> ab, out string ac)
    {
      ac = null;
      if (aa == null || ab == null || ab.Count == 0)
      {
        ac = kz.TextResources.m();
        return 0;
      }
      int ad = 0;
      List<string> ae = new List<string>();
      string ag;
      Family aj;
      // Begin throws when the edit is refused, so a refusal reaches the caller as an exception,
      // not as the out message.
      using (Transaction af = ApiContext.Begin(aa, kz.TextResources.N()))
      {
        foreach (string ai in ab)
        {
          try
          {
            if (aa.LoadFamily(ai, (IFamilyLoadOptions)new FamilyLoadOptions(), out aj))
            {
              ad++;
            }
            else
            {
              ae.Add(System.IO.Path.GetFileNameWithoutExtension(ai) + kz.TextResources.n());
            }
          }
          catch (Exception ak)
          {
            ae.Add(RevitErrors.Line(System.IO.Path.GetFileNameWithoutExtension(ai), ak));
          }
        }
        // A failed commit rolls everything back, so zero is returned even if several files had
        // loaded.
        if (!ApiContext.Commit(af, out ag))
        {
          ac = ApiContext.RolledBack(kz.TextResources.O(), ag);
          return 0;
        }
      }
      if (ad == 0)
      {
        // At most five failure lines are joined; when nothing loaded and nothing failed, a
        // resource text is used.
        ac = ae.Count > 0 ? string.Join(Environment.NewLine, ae.Take(5)) : kz.TextResources.o();
      }
      return ad;
    }

    private sealed class FamilyLoadOptions : IFamilyLoadOptions
    {
      /// <summary>
      /// Always loads the family and overwrites parameter values of the existing one.
      /// </summary>
      public bool OnFamilyFound(bool aa, out bool ab)
      {
        ab = true;
        return true;
      }

      /// <summary>
      /// Shared nested families take the definition from the family being loaded, again with
      /// parameter values overwritten.
      /// </summary>
      public bool OnSharedFamilyFound(Family aa, bool ab, out FamilySource ac, out bool ad)
      {
        ac = FamilySource.Family;
        ad = true;
        return true;
      }
    }
  }
}
