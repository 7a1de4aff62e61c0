/*
 * Adds shared parameters to a project document and binds them to chosen categories.
 * ImportParameters checks its inputs, sorts entries by how they match the project, opens a shared
 * parameter file only when some entry is absent, and hands pending entries to ApplyAll while one
 * ImportResult gathers counts, conflicts, failures and notes. UpdateExisting widens an existing
 * binding and AddNew binds a new definition; both filter categories by binding kind and go through
 * BindWithSplit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Project.Naming
{
  public static partial class ParameterImporter
  {
    private static readonly BuiltInCategory[] NoTypes;

    /// <summary>
    /// A null document yields an empty list; categories that cannot take bound parameters or have
    /// no name are left out, and the result is sorted by name.
    /// </summary>
    public static List<CategoryItem> GetCategories(Document document)
    {
      List<CategoryItem> items = new List<CategoryItem>();
      if (document == null)
      {
        return items;
      }
      // Any exception while enumerating is swallowed, keeping the categories collected up to that
      // point.
      try
      {
        foreach (Category category in document.Settings.Categories)
        {
          if (category != null && category.AllowsBoundParameters && !string.IsNullOrEmpty(category.Name))
          {
            items.Add(new CategoryItem
            {
              Category = category,
              Name = category.Name
            });
          }
        }
      }
      catch
      {
      }
      return items.OrderBy((CategoryItem item) => item.Name, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// True when the category's id equals one of the built-in categories in NoTypes;
    /// FilterCategories then allows such a category only for instance binding.
    /// </summary>
    private static bool IsTypeless(Category category)
    {
      long id = global::B.CategoryIdResolver.A(category.Id);
      foreach (BuiltInCategory builtIn in NoTypes)
      {
        if (id == (int)builtIn)
        {
          return true;
        }
      }
      return false;
    }

    public static ImportResult ImportParameters(Application app, Document document, IList<ParameterEntry> entries, IList<Category> categories, bool instance)
    {
      ImportResult result = new ImportResult();
      // Missing inputs return an empty result with no message, while a family document, no
      // categories, or a lookup error each return a single failure before anything is changed.
      if (app == null || document == null || entries == null || entries.Count == 0)
      {
        return result;
      }
      if (document.IsFamilyDocument)
      {
        result.Failures.Add(Localization.StringTable.GetString106());
        return result;
      }
      if (categories == null || categories.Count == 0)
      {
        result.Failures.Add(Localization.StringTable.GetString107());
        return result;
      }
      ParameterLookup lookup = CreateLookup(document, out var error);
      if (error != null)
      {
        result.Failures.Add(Localization.StringTable.GetString108() + error);
        return result;
      }
      List<KeyValuePair<ParameterEntry, ParameterMatch>> pending = new List<KeyValuePair<ParameterEntry, ParameterMatch>>();
      foreach (ParameterEntry entry in entries)
      {
        if (entry != null)
        {
          ParameterMatch match = lookup.A(entry.Guid, entry.Name);
          // Names already used by another project parameter are reported as conflicts and never
          // imported; every other entry goes on to the pending list with its match.
          if (match.State == NameAvailability.NameTaken)
          {
            result.Conflicts.Add(Localization.StringTable.GetString109() + entry.Name + Localization.StringTable.GetString110() + match.ProjectName + Localization.StringTable.GetString111());
          }
          else
          {
            pending.Add(new KeyValuePair<ParameterEntry, ParameterMatch>(entry, match));
          }
        }
      }
      if (pending.Count == 0)
      {
        return result;
      }
      TemporaryParameterFile file = null;
      // Only entries absent from the project need the shared parameter file; entries already in
      // the project go on without it.
      List<ParameterEntry> absent = (from pair in pending
        where pair.Value.State == NameAvailability.Absent
        select pair.Key).ToList();
      if (absent.Count > 0)
      {
        // The path comes from the first absent entry with a non-blank File; if there is none or it
        // does not exist on disk, every absent entry gets a failure.
        string path = absent.Select((ParameterEntry item) => item.File).FirstOrDefault((string candidate) => !string.IsNullOrWhiteSpace(candidate));
        if (path is null || !System.IO.File.Exists(path))
        {
          foreach (ParameterEntry missing in absent)
          {
            result.Failures.Add(Localization.StringTable.GetString109() + missing.Name + Localization.StringTable.GetString112());
          }
        }
        else
        {
          file = new TemporaryParameterFile(app, path);
          if (file.Error != null)
          {
            foreach (ParameterEntry failed in absent)
            {
              result.Failures.Add(Localization.StringTable.GetString109() + failed.Name + Localization.StringTable.GetString113() + file.Error);
            }
          }
        }
      }
      ImportResult applied;
      try
      {
        // ApplyAll receives null instead of the file when it was never opened or reported an
        // error.
        applied = ApplyAll(app, document, pending, categories, instance, file != null && file.Error == null ? file : null, result);
      }
      finally
      {
        // The finally restores and releases the file even when ApplyAll throws; Restore runs again
        // inside Dispose.
        if (file != null)
        {
          file.Restore();
          file.Dispose();
        }
      }
      // Left from the file, when set, is copied onto the result that ApplyAll returned.
      if (file != null && file.Left != null)
      {
        applied.FileLeft = file.Left;
      }
      return applied;
    }

    private static void UpdateExisting(Application app, Document document, ParameterEntry entry, ParameterMatch match, IList<Category> categories, bool instance, SortedSet<string> skipped, ImportResult result)
    {
      // Without a GUID no shared parameter element is found, so the entry fails the same way as
      // one with no existing binding.
      SharedParameterElement element = entry.Guid.HasValue ? SharedParameterElement.Lookup(document, entry.Guid.Value) : null;
      InternalDefinition definition = element?.GetDefinition();
      ElementBinding binding = (definition != null) ? (document.ParameterBindings[definition] as ElementBinding) : null;
      if (binding == null)
      {
        result.Failures.Add(Localization.StringTable.GetString109() + entry.Name + Localization.StringTable.GetString118());
        return;
      }
      // An existing binding keeps its kind: requesting instance on a type-bound parameter gives
      // bindInstance false and counts in KeptKind; only a binding of neither kind takes the
      // requested one.
      bool bindInstance = binding is InstanceBinding || (!(binding is TypeBinding) && instance);
      if (bindInstance != instance)
      {
        result.KeptKind++;
      }
      List<Category> wanted = FilterCategories(categories, bindInstance, skipped);
      if (wanted.Count == 0)
      {
        result.Failures.Add(Localization.StringTable.GetString109() + entry.Name + Localization.StringTable.GetString119());
        return;
      }
      List<Category> existing = new List<Category>();
      if (binding.Categories != null)
      {
        foreach (Category category in binding.Categories)
        {
          existing.Add(category);
        }
      }
      HashSet<long> newIds = new HashSet<long>(F.A(existing.Select((Category bound) => global::B.CategoryIdResolver.A(bound.Id)), wanted.Select((Category picked) => global::B.CategoryIdResolver.A(picked.Id))));
      // An empty id set counts the entry as already bound and skips binding.
      if (newIds.Count == 0)
      {
        result.AlreadyBound++;
        return;
      }
      List<Category> added = wanted.Where((Category picked) => newIds.Contains(global::B.CategoryIdResolver.A(picked.Id))).ToList();
      List<string> dropped = new List<string>();
      // The existing categories are passed with replace set, while AddNew passes none with replace
      // false, so all its wanted categories are additions.
      if (!BindWithSplit(app, document, definition, existing, added, bindInstance, replace: true, dropped, out var error))
      {
        result.Failures.Add(Localization.StringTable.GetString109() + entry.Name + Localization.StringTable.GetString120() + (error ?? Localization.StringTable.GetString121()) + Localization.StringTable.GetString122());
        return;
      }
      result.Updated++;
      if (dropped.Count > 0)
      {
        result.Notes.Add(Localization.StringTable.GetString109() + entry.Name + Localization.StringTable.GetString123() + JoinQuoted(dropped) + Localization.StringTable.GetString124());
      }
      if (!string.IsNullOrEmpty(match.ProjectName) && !string.Equals(match.ProjectName, entry.Name, StringComparison.Ordinal))
      {
        result.Notes.Add(Localization.StringTable.GetString109() + entry.Name + Localization.StringTable.GetString125() + match.ProjectName + Localization.StringTable.GetString77());
      }
    }

    private static void AddNew(Application app, Document document, ParameterEntry entry, TemporaryParameterFile file, IList<Category> categories, bool instance, SortedSet<string> skipped, ImportResult result)
    {
      // The file must be non-null here; a definition not found in it fails this entry only.
      ExternalDefinition externalDefinition = file.FindDefinition(entry.Guid, entry.Group, entry.Name);
      if (externalDefinition == null)
      {
        result.Failures.Add(Localization.StringTable.GetString109() + entry.Name + Localization.StringTable.GetString126());
        return;
      }
      List<Category> wanted = FilterCategories(categories, instance, skipped);
      if (wanted.Count == 0)
      {
        result.Failures.Add(Localization.StringTable.GetString109() + entry.Name + Localization.StringTable.GetString127());
        return;
      }
      List<string> dropped = new List<string>();
      if (!BindWithSplit(app, document, externalDefinition, new List<Category>(), wanted, instance, replace: false, dropped, out var error))
      {
        result.Failures.Add(Localization.StringTable.GetString109() + entry.Name + Localization.StringTable.GetString113() + (error ?? Localization.StringTable.GetString128()));
      }
      else
      {
        result.Added++;
        if (dropped.Count > 0)
        {
          result.Notes.Add(Localization.StringTable.GetString109() + entry.Name + Localization.StringTable.GetString123() + JoinQuoted(dropped) + Localization.StringTable.GetString124());
        }
      }
    }

    /// <summary>
    /// Null categories are skipped silently; typeless ones are dropped only for type binding, and
    /// their names go into the sorted set, which removes duplicates across entries.
    /// </summary>
    private static List<Category> FilterCategories(IList<Category> categories, bool instance, SortedSet<string> skipped)
    {
      List<Category> kept = new List<Category>();
      foreach (Category category in categories)
      {
        if (category != null)
        {
          if (!instance && IsTypeless(category))
          {
            skipped.Add(category.Name);
          }
          else
          {
            kept.Add(category);
          }
        }
      }
      return kept;
    }

    private static bool BindWithSplit(Application app, Document document, Definition definition, List<Category> existing, List<Category> added, bool instance, bool replace, List<string> dropped, out string error)
    {
      error = null;
      // First try all categories at once; a failure with fewer than two additions has nothing to
      // split, so its error is returned as is.
      if (TryBind(app, document, definition, existing, added, instance, replace, out error))
      {
        return true;
      }
      if (added.Count < 2)
      {
        return false;
      }
      List<Category> accepted = new List<Category>();
      List<Category> rejected = new List<Category>();
      foreach (Category category in added)
      {
        bool bound;
        // Each category is tried alone inside a sub-transaction that is always rolled back, so
        // probing leaves the document unchanged; this needs an open transaction around the call.
        using (SubTransaction subTransaction = new SubTransaction(document))
        {
          subTransaction.Start();
          try
          {
            bound = TryBind(app, document, definition, existing, new List<Category> { category }, instance, replace, out var _);
          }
          finally
          {
            subTransaction.RollBack();
          }
        }
        (bound ? accepted : rejected).Add(category);
      }
      // Splitting helps only when some but not all categories pass alone: with three additions
      // where one fails alone, the two that pass are bound together and the third goes into
      // dropped.
      if (accepted.Count == 0 || rejected.Count == 0)
      {
        return false;
      }
      if (!TryBind(app, document, definition, existing, accepted, instance, replace, out var retryError))
      {
        error = retryError ?? error;
        return false;
      }
      dropped.AddRange(rejected.Select((Category rejectedCategory) => rejectedCategory.Name));
      error = null;
      return true;
    }

    private static string JoinQuoted(IEnumerable<string> names)
    {
      return string.Join(Localization.StringTable.GetString66(), names.Select((string name) => Localization.StringTable.GetString109() + name + Localization.StringTable.GetString79()));
    }

    private static string GetTypeName(ExternalDefinition definition)
    {
      // The text from the first resolver call wins; otherwise the ForgeTypeId's type id is used,
      // or a fixed string when that is null.
      string text = global::B.DefinitionResolver.C(definition);
      if (!string.IsNullOrEmpty(text))
      {
        return text;
      }
      ForgeTypeId forgeTypeId = global::B.DefinitionResolver.A(definition);
      return !(forgeTypeId == null) ? forgeTypeId.TypeId : Localization.StringTable.GetString105();
    }

    private static Guid? GetGuid(Document document, Definition definition)
    {
      // Only internal definitions resolve to an element; any exception, or an element that is not
      // a shared parameter, gives null.
      if (!(definition is InternalDefinition internalDefinition))
      {
        return null;
      }
      try
      {
        return (document.GetElement(internalDefinition.Id) as SharedParameterElement)?.GuidValue;
      }
      catch
      {
        return null;
      }
    }
  }
}
