/*
 * Scans a Revit document for one kind of finding at a time and packs the results into a
 * CheckResult holding a scanned count, a list of CheckIssue entries and a total element count.
 * ScanByKind picks the check; three of them walk a FilteredElementCollector and filter through
 * IsUsable, while the warnings check reads the document's warning list. The duplicate check groups
 * elements by an identity key from ElementInspector, drops sets that model-group membership
 * explains, and builds a removal plan per set. ResolveIssueElements later re-reads the members of
 * one duplicate issue and rebuilds its labels and plan with the same helper. The formatting
 * helpers build labels from string-table separators and fallback texts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Localization;

namespace Annotations
{
  /// <summary>
  /// Scans the model for the check jobs:
  /// <list type="bullet">
  ///   <item><see cref="MarkStyle.Duplicates"/> - model elements that sit in the same spot.</item>
  ///   <item><see cref="MarkStyle.Mirrored"/> - family instances that are mirrored.</item>
  ///   <item><see cref="MarkStyle.NoMark"/> - elements whose text parameter is empty.</item>
  ///   <item><see cref="MarkStyle.Warnings"/> - the document's warnings, grouped by their text.</item>
  /// </list>
  /// </summary>
  public static class ModelHealthScanner
  {
    /// <summary>Runs one check; <paramref name="markParameter"/> is only used by the empty-mark check.</summary>
    public static CheckResult ScanByKind(Document doc, MarkStyle kind, string markParameter = null)
    {
      // The default branch returns at once, so a Warnings result, and any kind not listed, never
      // gets the closed-workset list that the other three receive.
      CheckResult result;
      switch (kind)
      {
        case MarkStyle.Duplicates:
          result = Duplicates(doc);
          break;
        case MarkStyle.Mirrored:
          result = Mirrored(doc);
          break;
        case MarkStyle.NoMark:
          result = NoMark(doc, markParameter);
          break;
        default:
          return Warnings(doc);
      }
      // Elements in closed worksets are not loaded, so collectors cannot see them; the list goes
      // with the result so a reader of the scan can tell which parts of the model were left out.
      result.ClosedWorksets = ListClosedWorksets(doc);
      return result;
    }

    /// <summary>Names of the user worksets that are closed, sorted.</summary>
    public static List<string> ListClosedWorksets(Document doc)
    {
      var result = new List<string>();
      try
      {
        // A document that is not workshared has no user worksets, so an empty list is the normal
        // answer here.
        if (doc == null || !doc.IsWorkshared) return result;
        foreach (var workset in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets())
        {
          if (!workset.IsOpen) result.Add(workset.Name);
        }
      }
      catch { /* worksets unavailable - leave empty */ }
      // Sorting runs outside the try, so names gathered before a failure partway through the loop
      // are still returned in order.
      result.Sort(StringComparer.CurrentCultureIgnoreCase);
      return result;
    }

    // --------------------------------------------------------------- warnings

    private static CheckResult Warnings(Document doc)
    {
      var group = new CheckResult { Kind = MarkStyle.Warnings };
      if (doc == null) return group;

      IList<FailureMessage> warnings;
      try { warnings = doc.GetWarnings(); }
      catch { return group; }
      if (warnings == null) return group;

      // Scanned counts warnings, not elements, unlike the other checks.
      group.Scanned = warnings.Count;
      // Grouping only supplies the Group label; each warning still becomes its own issue. For
      // example, three warnings with the same trimmed text give three issues that share one Group
      // value.
      foreach (var byText in warnings.GroupBy(FailureText))
      {
        foreach (var warning in byText)
        {
          var ids = new List<ElementId>();
          try { ids.AddRange(warning.GetFailingElements()); }
          catch { /* no failing elements */ }
          try { ids.AddRange(warning.GetAdditionalElements()); }
          catch { /* no additional elements */ }
          // Failing and additional ids are merged, then invalid and repeated ids are dropped:
          // failing {10, 11} and additional {11, 12} give {10, 11, 12}.
          ids = ids.Where(id => id != null && id != ElementId.InvalidElementId).Distinct().ToList();

          // Names is filled only for warnings with two or more elements and holds at most eight
          // labels; Joined also needs at least two ids, so a join warning with a single resolvable
          // element is not marked.
          group.Issues.Add(new CheckIssue
          {
            Group = byText.Key,
            Title = DescribeElements(doc, ids),
            Category = CategoryName(doc, ids.FirstOrDefault()),
            Detail = DescribeIds(doc, ids),
            Ids = ids,
            Names = ids.Count > 1 ? ids.Take(8).Select(id => LabelWithId(doc, id)).ToList() : new List<string>(),
            Joined = IsJoinWarning(warning) && ids.Count > 1
          });
          // An element named by two warnings is counted twice in ElementCount.
          group.ElementCount += ids.Count;
        }
      }
      return group;
    }

    private static bool IsJoinWarning(FailureMessage message)
    {
      try
      {
        var definitionId = message.GetFailureDefinitionId();
        if (definitionId == null) return false;
        // Join warnings are recognised by comparing the definition Guid with two built-in join
        // failure definitions; any exception reads as not a join warning.
        return definitionId.Guid == BuiltInFailures.JoinElementsFailures.JoiningDisjointWarn.Guid
          || definitionId.Guid == BuiltInFailures.JoinElementsFailures.JoiningDisjoint.Guid;
      }
      catch { return false; }
    }

    private static string LabelWithId(Document doc, ElementId id)
    {
      var label = Label(doc, id);
      return (string.IsNullOrEmpty(label) ? StringTable.GetString135() : label) + StringTable.GetString137() + IdToText(id);
    }

    private static string FailureText(FailureMessage message)
    {
      try
      {
        var text = message.GetDescriptionText();
        // Blank descriptions share one fallback text, and trimming puts texts that differ only in
        // outer whitespace into the same group.
        return string.IsNullOrWhiteSpace(text) ? StringTable.GetString138() : text.Trim();
      }
      catch { return StringTable.GetString138(); }
    }

    private static string DescribeElements(Document doc, List<ElementId> ids)
    {
      // At most the first two ids are named. With five ids of which two resolve, the result is the
      // two labels joined, then the suffix text and 3.
      if (ids == null || ids.Count == 0) return StringTable.GetString139();

      var labels = new List<string>();
      foreach (var id in ids.Take(2))
      {
        var element = doc.GetElement(id);
        if (element == null) continue;
        var category = element.Category != null ? element.Category.Name : null;
        var name = Name(element);
        labels.Add(string.IsNullOrEmpty(category) ? name : category + StringTable.GetString136() + name);
      }
      // When neither of the first two ids resolves, only the fallback text and the total count are
      // returned.
      if (labels.Count == 0) return StringTable.GetString140() + ids.Count;

      var text = string.Join(StringTable.GetString141(), labels);
      if (ids.Count > labels.Count) text = text + StringTable.GetString142() + (ids.Count - labels.Count);
      return text;
    }

    private static string DescribeIds(Document doc, List<ElementId> ids)
    {
      if (ids == null || ids.Count == 0) return StringTable.GetString139();

      var first = doc.GetElement(ids.FirstOrDefault());
      var level = first != null ? LevelName(doc, first) : null;
      // Up to four ids are listed, with the count of the rest appended: six ids give four ids,
      // then the suffix and 2.
      var idText = string.Join(StringTable.GetString143(), ids.Take(4).Select(IdToText));
      if (ids.Count > 4) idText = idText + StringTable.GetString144() + (ids.Count - 4);

      // The detail reads as the count, then the first element's level when one is found, then the
      // id list.
      var detail = StringTable.GetString140() + ids.Count;
      if (!string.IsNullOrEmpty(level)) detail = detail + StringTable.GetString145() + level;
      return detail + StringTable.GetString137() + idText;
    }

    // -------------------------------------------------------------- duplicates

    private static CheckResult Duplicates(Document doc)
    {
      var group = new CheckResult { Kind = MarkStyle.Duplicates };
      if (doc == null) return group;

      // Both maps use the identity key from BuildIdentity with ordinal comparison, so only exactly
      // equal keys match; shapes keeps the shape of the last element seen for each key.
      var candidates = new Dictionary<string, List<Element>>(StringComparer.Ordinal);
      var shapes = new Dictionary<string, AnnotationShapes>(StringComparer.Ordinal);

      var collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();
      foreach (var element in collector)
      {
        if (!IsUsable(element)) continue;
        try
        {
          if (element.DesignOption != null) continue;   // Revit's design-option variants are legitimately similar
        }
        catch { /* treat as options-free */ }

        AnnotationShapes shape;
        var key = ElementInspector.BuildIdentity(element, out shape);
        // Elements without an identity key cannot be compared and are not counted as scanned.
        if (key == null) continue;

        group.Scanned++;
        if (!candidates.TryGetValue(key, out var list)) candidates[key] = list = new List<Element>();
        list.Add(element);
        shapes[key] = shape;
      }

      // Model groups that share a spot with another element, by id, mapped to that spot's key.
      var groupOwners = new Dictionary<long, string>();
      // Only keys shared by two or more elements can be duplicates; a model group found under
      // several such keys keeps the last key it was seen under.
      foreach (var pair in candidates)
      {
        if (pair.Value.Count < 2) continue;
        foreach (var element in pair.Value)
        {
          if (!(element is Group)) continue;
          groupOwners[ElementIds.ToLong(element.Id)] = pair.Key;
        }
      }

      foreach (var pair in candidates)
      {
        var elements = pair.Value;
        if (elements.Count < 2) continue;

        // Each element's group chain is passed with groupOwners to
        // GroupChecks.AreGroupsConsistent, and a set is not reported when it returns true. The
        // call is made only when at least one model group shares a spot, so documents without one
        // skip it.
        if (groupOwners.Count > 0
          && GroupChecks.AreGroupsConsistent(
            elements.Select(e => ElementInspector.GetGroupChain(doc, e)).ToList(), groupOwners))
        {
          continue;
        }

        // The key and shape are stored on the issue so FillDuplicateLabels, here and in
        // ResolveIssueElements, can rebuild the removal plan from them.
        var issue = new CheckIssue
        {
          Ids = elements.Select(e => e.Id).ToList(),
          Shape = shapes[pair.Key],
          Key = pair.Key
        };
        FillDuplicateLabels(doc, issue, elements);
        group.Issues.Add(issue);
        group.ElementCount += elements.Count;
      }

      return group;
    }

    private static void FillDuplicateLabels(Document doc, CheckIssue issue, List<Element> elements)
    {
      // The first element serves as the anchor for labels and level. An empty list, which
      // ResolveIssueElements can pass when every member is gone, gives the fallback category and
      // the fallback name.
      var anchor = elements.FirstOrDefault();
      var category = anchor != null && anchor.Category != null ? anchor.Category.Name : StringTable.GetString146();
      issue.Group = category;
      issue.Category = category;
      issue.Title = Name(anchor);

      // The plan is built from the shape, the key and one ElementInspector description per
      // element; RemovableCount is its delete count, so it is recomputed each time the labels are
      // refreshed.
      var plan = RemovalPlanner.BuildPlan(issue.Shape, issue.Key, elements.Select(e => ElementInspector.Describe(doc, e)).ToList());
      issue.Detail = SummaryMessages.DescribeRemoval(elements.Count, anchor != null ? LevelName(doc, anchor) : null, plan);

      issue.RemovableCount = plan.Delete.Count;
    }

    // --------------------------------------------------------------- mirrored

    private static CheckResult Mirrored(Document doc)
    {
      var group = new CheckResult { Kind = MarkStyle.Mirrored };
      if (doc == null) return group;
      foreach (var fi in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
      {
        // Every family instance counts as scanned, mirrored or not.
        group.Scanned++;
        var issue = CheckMirroredInstance(doc, fi);
        if (issue == null) continue;
        group.Issues.Add(issue);
        group.ElementCount++;
      }
      return group;
    }

    /// <summary>The Mirrored issue for one family instance, or <c>null</c> if it is not mirrored.</summary>
    public static CheckIssue CheckMirroredInstance(Document doc, FamilyInstance fi)
    {
      if (doc == null || fi == null) return null;
      bool mirrored;
      try { mirrored = fi.IsValidObject && fi.Mirrored; }
      catch { return null; }   // element vanished between the collector and now
      if (!mirrored) return null;

      var category = fi.Category != null ? fi.Category.Name : StringTable.GetString146();
      return new CheckIssue
      {
        Group = category,
        Title = Name(fi),
        Detail = LevelName(doc, fi) + StringTable.GetString137() + IdToText(fi.Id),
        Ids = new List<ElementId> { fi.Id },
        Category = category
      };
    }

    // -------------------------------------------------------------- no mark

    private static CheckResult NoMark(Document doc, string markParameter)
    {
      var group = new CheckResult { Kind = MarkStyle.NoMark };
      if (doc == null) return group;

      var collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();
      foreach (var element in collector)
      {
        // Only elements that carry the chosen parameter as text count as scanned; elements without
        // it are neither counted nor reported.
        var issue = CheckEmptyStringParameter(doc, element, markParameter, out var hasParameter);
        if (hasParameter) group.Scanned++;
        if (issue == null) continue;
        group.Issues.Add(issue);
        group.ElementCount++;
      }
      return group;
    }

    /// <summary>
    /// A finding for one element <paramref name="element"/> if it is a usable model element,
    /// has a text parameter named <paramref name="markParameter"/> (the built-in Mark when
    /// <c>null</c> or blank), and that parameter is blank. <paramref name="hasParameter"/>
    /// is set when the parameter exists (counted as "scanned" whether or not it fails).
    /// </summary>
    public static CheckIssue CheckEmptyStringParameter(Document doc, Element element, string markParameter, out bool hasParameter)
    {
      hasParameter = false;
      if (doc == null || element == null || element is ElementType) return null;
      try { if (!element.IsValidObject) return null; } catch { return null; }
      if (!IsUsable(element)) return null;

      // A blank parameter name selects the built-in Mark parameter; any other name is looked up by
      // name on the element.
      var useParameter = !string.IsNullOrWhiteSpace(markParameter);
      Parameter parameter;
      try { parameter = useParameter ? element.LookupParameter(markParameter) : element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK); }
      catch { return null; }

      // A parameter with the chosen name but a non-text storage type is treated as absent, so it
      // is neither scanned nor reported.
      if (parameter == null || parameter.StorageType != StorageType.String) return null;
      hasParameter = true;
      // Whitespace-only text counts as empty, and so does a null value or a read failure, because
      // CellText then returns null.
      if (!string.IsNullOrWhiteSpace(CellText(parameter))) return null;

      var category = element.Category != null ? element.Category.Name : StringTable.GetString146();
      return new CheckIssue
      {
        Group = category,
        Title = Name(element),
        Detail = LevelName(doc, element) + StringTable.GetString137() + IdToText(element.Id),
        Ids = new List<ElementId> { element.Id },
        Category = category
      };
    }

    // ------------------------------------------------------ refreshing issues

    /// <summary>Re-reads the elements of one duplicate issue from the document and refreshes its labels.</summary>
    public static void ResolveIssueElements(Document doc, CheckIssue issue)
    {
      if (doc == null || issue == null) return;
      var elements = new List<Element>();
      foreach (var id in issue.Ids)
      {
        try
        {
          var element = doc.GetElement(id);
          // Members deleted since the scan are dropped before the labels and plan are rebuilt, so
          // RemovableCount can shrink; issue.Ids itself is left unchanged.
          if (element != null && element.IsValidObject) elements.Add(element);
        }
        catch { /* member vanished since the scan */ }
      }
      FillDuplicateLabels(doc, issue, elements);
    }

    // ------------------------------------------------------- shared helpers

    /// <summary>
    /// A usable model element that is not an element type and belongs to no design option.
    /// </summary>
    public static bool IsModelElement(Element element)
    {
      if (element == null || element is ElementType) return false;

      if (!IsUsable(element)) return false;

      // A failure while reading the design option counts as belonging to no option, the same
      // choice the duplicate scan makes.
      try { return element.DesignOption == null; }
      catch { return true; }
    }

    /// <summary>Names of the project/shared parameters bound to the model.</summary>
    public static List<string> ListBoundParameterNames(Document doc)
    {
      var result = new List<string>();
      if (doc == null) return result;
      try
      {
        // Each binding key is a parameter Definition; only named ones that
        // ParameterRules.IsUserParameter accepts are kept, in iteration order and unsorted.
        var iterator = doc.ParameterBindings.ForwardIterator();
        while (iterator.MoveNext())
        {
          if (iterator.Key is Definition definition && !string.IsNullOrWhiteSpace(definition.Name)
            && ParameterRules.IsUserParameter(definition))
            result.Add(definition.Name);
        }
      }
      catch { /* bindings unavailable - leave empty */ }
      return result;
    }

    /// <summary>
    /// Every text parameter name present on at least one usable model element, one element
    /// per type, sorted.
    /// </summary>
    public static List<string> ListParameterNames(Document doc)
    {
      // The sorted set compares names case-insensitively, so names differing only in case collapse
      // into one entry.
      var result = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
      if (doc == null) return new List<string>();

      var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
      var collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();
      foreach (var element in collector)
      {
        if (!IsUsable(element)) continue;
        // Only the first usable element for each type key is read, so a text parameter found only
        // on later elements with the same key is not listed.
        if (!seen.Add(ElementInspector.GetTypeKey(element))) continue;  // one per type is plenty

        try
        {
          foreach (Parameter parameter in element.Parameters)
          {
            if (parameter == null) continue;
            if (parameter.StorageType != StorageType.String) continue;
            if (parameter.Definition == null) continue;
            var name = parameter.Definition.Name;
            if (!string.IsNullOrWhiteSpace(name)) result.Add(name);
          }
        }
        catch { /* element without readable parameters - skip it */ }
      }
      return result.ToList();
    }

    /// <summary>
    /// A placed model element: not a view, in a model category that carries 3D shape,
    /// not a tag, and with a location or a bounding box.
    /// </summary>
    private static bool IsUsable(Element element)
    {
      // The tests run from cheapest to costliest: view, category kind, excluded ids, tag category,
      // then location, and only then a bounding-box computation.
      if (element is View) return false;

      Category category;
      try { category = element.Category; } catch { return false; }
      if (category == null) return false;

      // only model categories
      if (category.CategoryType != CategoryType.Model) return false;

      // ... and not the ones without 3D geometry
      if (NotModel.Contains(ElementIds.ToLong(category.Id))) return false;

      try { if (category.IsTagCategory) return false; }
      catch { /* ignore */ }

      // placed in the model: a location or a computed 3D extent
      try { if (element.Location != null) return true; }
      catch { /* fall through to the bounding box probe */ }

      // Reached only when the element has no location or reading it failed; a computed extent
      // still marks it as placed.
      try { return element.get_BoundingBox(null) != null; }
      catch { return false; }
    }

    /// <summary>Built-in category ids that carry no 3D shape.</summary>
    private static readonly System.Collections.Generic.HashSet<long> NotModel = new System.Collections.Generic.HashSet<long>
    {
      -2000279L, -2003100L,
      -2000500L, -2000510L,
      -2000535L, -2000200L,
      -2000537L, -2000198L,
      -2000301L, -2000278L
    };

    // ------------------------------------------------------------- formatting

    private static string Name(Element element)
    {
      // Gives the category and name joined by a separator, just one of them when the other is
      // missing, or the fallback text for a null element or when both are missing.
      if (element == null) return StringTable.GetString135();
      string name;
      try { name = element.Name; } catch { name = null; }
      var category = element.Category != null ? element.Category.Name : null;
      if (string.IsNullOrEmpty(name)) return category ?? StringTable.GetString135();
      return string.IsNullOrEmpty(category) ? name : category + StringTable.GetString136() + name;
    }

    private static string Label(Document doc, ElementId id)
    {
      // A null result tells LabelWithId to use the fallback text.
      if (doc == null || id == null || id == ElementId.InvalidElementId) return null;
      try { return Name(doc.GetElement(id)); }
      catch { return null; }
    }

    private static string CategoryName(Document doc, ElementId id)
    {
      if (doc == null || id == null || id == ElementId.InvalidElementId) return StringTable.GetString146();
      try
      {
        var element = doc.GetElement(id);
        return element != null && element.Category != null ? element.Category.Name : StringTable.GetString146();
      }
      catch { return StringTable.GetString146(); }
    }

    /// <summary>
    /// Any missing, invalid or non-Level level id, or a failure while reading it, gives the
    /// fallback level text.
    /// </summary>
    private static string LevelName(Document doc, Element element)
    {
      try
      {
        var levelId = element.LevelId;
        if (levelId != null && levelId != ElementId.InvalidElementId
          && doc.GetElement(levelId) is Autodesk.Revit.DB.Level level) return level.Name;
      }
      catch { /* ignore */ }
      return StringTable.GetString147();
    }

    private static string CellText(Parameter parameter)
    {
      try { return parameter.AsString(); }
      catch { return null; }
    }

    /// <summary>The element id as invariant text, empty for <c>null</c>.</summary>
    public static string IdToText(ElementId id)
    {
      if (id == null) return string.Empty;
      // Invariant culture keeps the numeric id free of locale group separators, so the text reads
      // the same everywhere.
      return id.Value.ToString(CultureInfo.InvariantCulture);
    }
  }
}
