using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Localization;

namespace Annotations
{
  /// <summary>
  /// Plans the cleanup of selected elements: exports them with a log, or builds the
  /// delete/hide jobs for them.
  /// </summary>
  public static class JoinCleanupPlanner
  {
    private const double MarginMm = 1000d;

    /// <summary>The log file path for the current user.</summary>
    public static string BuildLogPath()
    {
      return ExportHelper.BuildPath(StringTable.GetString124() + Environment.UserName, StringTable.GetString125());
    }

    /// <summary>
    /// Exports the given elements and selects them. Returns an error text, or <c>null</c> on
    /// success with <paramref name="count"/> set to the number of elements handled.
    /// </summary>
    public static string PlanJoinCleanup(UIDocument uiDoc, IEnumerable<ElementId> ids, out int count)
    {
      count = 0;
      if (uiDoc == null || uiDoc.Document == null) return StringTable.GetString45();

      var doc = uiDoc.Document;
      var entries = new List<ElementEntry>();
      foreach (var id in ids.Distinct())
      {
        var element = GetElement(doc, id);
        if (element == null) continue;

        BoundingBoxXYZ box = null;
        try { box = element.get_BoundingBox(null); }
        catch { /* no extent */ }
        // An element with no bounding box is still added, with HostBox left null.
        entries.Add(new ElementEntry { Element = element, Document = doc, HostBox = box, Number = ElementIds.ToLong(id) });
      }
      // Nothing is exported when no id resolves to a valid element.
      if (entries.Count == 0) return StringTable.GetString126();

      var bounds = ExportHelper.UnionBox(entries, MarginMm);
      if (bounds == null) return StringTable.GetString127();

      // Export runs before selection. On an export error nothing is selected and count stays 0.
      var error = ExportHelper.Export(uiDoc, BuildLogPath(), bounds, entries, false);
      if (error != null) return error;

      ExportHelper.SelectElements(uiDoc, entries);
      count = entries.Count;
      return null;
    }

    /// <summary>
    /// One delete job per distinct element; elements that belong to a grouping or have a
    /// known reason to be left alone are recorded as skipped instead.
    /// </summary>
    public static CleanupSummary BuildCleanupPlan(Document doc, IEnumerable<ElementId> ids)
    {
      var summary = new CleanupSummary();
      if (doc == null || ids == null) return summary;

      var names = new ElementNameLookup(doc);
      var seen = new HashSet<long>();
      foreach (var id in ids)
      {
        var number = ElementIds.ToLong(id);
        // Duplicates are dropped by numeric id, so only the first occurrence is planned.
        if (!seen.Add(number)) continue;

        var element = GetElement(doc, id);
        if (element == null) continue;

        // A grouping label takes precedence over a reason from the name lookup. Skipped elements
        // are still marked seen.
        var reason = ElementInspector.GetGroupingLabel(element) ?? names.FindReason(id);
        if (reason != null)
        {
          summary.Outcome.Skipped.Add(new KeyValuePair<long, string>(number, reason));
          continue;
        }

        var job = new CleanupJob { Title = Label(element) + StringTable.GetString128() + ElementIds.ToText(id) + StringTable.GetString129() };
        // Only the element itself is deleted; its dependents are recorded as hidden, by numeric
        // id.
        job.Delete.Add(element.Id);
        foreach (var dependentId in ElementInspector.GetDependentIds(doc, element))
        {
          job.Hidden.Add(ElementIds.ToLong(dependentId));
        }
        // Related sums CountDependents over the planned jobs; skipped elements add nothing.
        summary.Related += ElementInspector.CountDependents(doc, element);
        summary.Jobs.Add(job);
      }
      return summary;
    }

    private static bool AreJoined(Document doc, Element first, Element second)
    {
      try { return JoinGeometryUtils.AreElementsJoined(doc, first, second); }
      catch { return false; }
    }

    private static Element GetElement(Document doc, ElementId id)
    {
      try
      {
        var element = doc.GetElement(id);
        return element != null && element.IsValidObject ? element : null;
      }
      catch { return null; }
    }

    private static string Label(Element element)
    {
      if (element == null) return StringTable.GetString135();
      string name;
      try { name = element.Name; } catch { name = null; }
      var category = element.Category != null ? element.Category.Name : null;
      if (string.IsNullOrEmpty(name)) return category ?? StringTable.GetString135();
      return string.IsNullOrEmpty(category) ? name : category + StringTable.GetString136() + name;
    }
  }
}
