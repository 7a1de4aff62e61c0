/*
 * Turns the document's parameter filters and views into plain data and finds the view a filter's
 * look is read from. LoadViewIndex builds a ViewIndex of ViewSnapshot entries keyed by integer id,
 * and SyncViews keeps it current from changed and deleted views. GetFilterRows, GetFilterChoices
 * and FindPreferredViewId answer from that index without reading the views again.
 * ReadFilterAppearance goes back to the document only for the one preferred source view and reads
 * its override settings into a FilterAppearance. AddFilterInOrder is the one method that changes a
 * view; the readers catch API exceptions and fall back to empty or null results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Localization;

namespace ViewFilters
{
  /// <summary>
  /// Reads the document's parameter filters and views into plain data, and
  /// works out where a filter takes its look from.
  /// </summary>
  public static class FilterService
  {
    /// <summary>Every parameter filter of the document, sorted by name.</summary>
    public static List<FilterRow> GetFilterRows(Document doc, ViewIndex index)
    {
      var rows = new List<FilterRow>();
      // A null document or index yields an empty list rather than an exception.
      if (doc == null || index == null)
        return rows;

      foreach (Element element in new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)))
      {
        // A filter that fails to read comes back null and is left out, so one broken filter
        // doesn't empty the list.
        var row = BuildFilterRow(doc, element as ParameterFilterElement, index);
        if (row != null)
          rows.Add(row);
      }

      // Sorted by current-culture name so the left list is alphabetical whatever order the
      // collector returns.
      return rows.OrderBy(r => r.Name, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>One row for the filter, or null when it can't be read.</summary>
    public static FilterRow BuildFilterRow(Document doc, ParameterFilterElement filter, ViewIndex index)
    {
      if (filter == null || index == null)
        return null;

      try
      {
        // Categories come back sorted by name, so categories[0] below is the alphabetically first
        // one, and the three named in the row are the first three by name.
        var categories = GetCategories(doc, filter);
        var row = new FilterRow
        {
          Id = filter.Id,
          Name = filter.Name,
          Views = index.CountSupportingViews(filter.Id),
          Categories = JoinCategoryNames(categories)
        };
        // With no readable categories the null id goes to ShapeClassifier, which answers Wall.
        row.Shape = ShapeClassifier.ToShapeKind(categories.Count > 0 ? IdToLong(categories[0].Id) : (long?)null);
        return row;
      }
      catch
      {
        // Any API failure while reading the filter drops the row instead of breaking the whole
        // list.
        return null;
      }
    }

    /// <summary>Every view and view template of the document.</summary>
    public static ViewIndex LoadViewIndex(Document doc)
    {
      var index = new ViewIndex();
      if (doc == null)
        return index;

      // Views of types that take no filters, invalid views and unreadable ones give a null
      // snapshot and stay out of the index.
      foreach (Element element in new FilteredElementCollector(doc).OfClass(typeof(View)))
      {
        var snapshot = ReadViewSnapshot(element as View);
        if (snapshot != null)
          index.Views[IdToLong(snapshot.Id)] = snapshot;
      }

      return index;
    }

    /// <summary>
    /// Brings the index up to date with changed and deleted views; the views
    /// using a changed template are read again too. Returns true when
    /// anything in the index changed.
    /// </summary>
    public static bool SyncViews(Document doc, ViewIndex index, IEnumerable<View> changedViews, IEnumerable<ElementId> deletedIds)
    {
      if (doc == null || index == null)
        return false;

      bool changed = false;

      // Deletions go first; an id not in the index is ignored and doesn't count as a change.
      if (deletedIds != null)
      {
        foreach (var id in deletedIds)
        {
          if (id != null && index.Views.Remove(IdToLong(id)))
            changed = true;
        }
      }

      // Integer ids of the templates among the changed views, so the views using them can be read
      // again below, since a view's Supports depends on whether its template controls filters.
      var templates = new HashSet<long>();

      if (changedViews != null)
      {
        foreach (var view in changedViews)
        {
          var snapshot = ReadViewSnapshot(view);
          long key;
          try
          {
            // A null view makes this throw, and the entry is skipped.
            key = IdToLong(view.Id);
          }
          catch
          {
            continue;
          }

          // A changed view that no longer reads as a snapshot, because it is gone or of a type
          // without filters, is dropped from the index.
          if (snapshot == null)
          {
            if (index.Views.Remove(key))
              changed = true;
          }
          else
          {
            if (snapshot.IsTemplate)
              templates.Add(key);

            ViewSnapshot previous;
            // Only a new entry or a real difference counts as a change; the snapshot is stored
            // either way.
            if (!index.Views.TryGetValue(key, out previous) || !SameSnapshot(previous, snapshot))
              changed = true;

            index.Views[key] = snapshot;
          }
        }
      }

      if (templates.Count > 0)
      {
        // Copied to a list first because the loop writes back into index.Views, which would
        // otherwise break the enumeration of its Values. Example: template 900 stops controlling
        // filters, so view 500 with TemplateId 900 is read again and its Supports turns true.
        foreach (var dependent in index.Views.Values.Where(v => templates.Contains(v.TemplateId)).ToList())
        {
          var fresh = ReadViewSnapshot(doc.GetElement(dependent.Id) as View);
          // A dependent view that no longer reads is kept as it was; only a differing fresh
          // snapshot replaces it.
          if (fresh != null && !SameSnapshot(dependent, fresh))
          {
            index.Views[IdToLong(dependent.Id)] = fresh;
            changed = true;
          }
        }
      }

      return changed;
    }

    /// <summary>
    /// The view as plain data, or null when it is gone, of a type that takes
    /// no filters, or can't be read.
    /// </summary>
    public static ViewSnapshot ReadViewSnapshot(View view)
    {
      if (view == null)
        return null;

      try
      {
        if (!view.IsValidObject)
          return null;
        // The view type must be one LabelCatalog supports, which also gives Kind its label below.
        if (!LabelCatalog.IsCodeSupported((int)view.ViewType))
          return null;

        ICollection<ElementId> filters;
        try
        {
          // A view that refuses GetFilters is treated as one that takes no filters.
          filters = view.GetFilters();
        }
        catch
        {
          return null;
        }

        var snapshot = new ViewSnapshot
        {
          Id = view.Id,
          Name = view.Name,
          IsTemplate = view.IsTemplate,
          Kind = LabelCatalog.GetLabel((int)view.ViewType)
        };

        if (!view.IsTemplate)
        {
          var templateId = view.ViewTemplateId;
          bool hasTemplate = templateId != null && templateId != ElementId.InvalidElementId;
          // 0 marks a view without a template.
          snapshot.TemplateId = hasTemplate ? IdToLong(templateId) : 0L;
          // A view takes filter changes unless its template controls filters; a template id that
          // doesn't resolve to a view gives null, which TemplateControlsFilters reads as not
          // controlling.
          snapshot.Supports = !hasTemplate || !TemplateControlsFilters(view.Document.GetElement(templateId) as View);
        }
        else
        {
          // A template's own filters can always be changed.
          snapshot.Supports = true;
        }

        if (filters != null)
        {
          foreach (var id in filters)
            snapshot.Filters.Add(IdToLong(id));
        }

        return snapshot;
      }
      catch
      {
        // Any other read failure makes the view count as unusable.
        return null;
      }
    }

    static bool SameSnapshot(ViewSnapshot left, ViewSnapshot right)
    {
      // Compares everything but Id, which both sides share as the same key; filters compare as
      // sets, so their order doesn't matter.
      return left.Name == right.Name && left.IsTemplate == right.IsTemplate && left.Kind == right.Kind &&
             left.TemplateId == right.TemplateId && left.Supports == right.Supports &&
             left.Filters.SetEquals(right.Filters);
    }

    static List<Category> GetCategories(Document doc, ParameterFilterElement filter)
    {
      try
      {
        return filter.GetCategories()
          .Select(id => Category.GetCategory(doc, id))
          .Where(category => category != null)
          .OrderBy(category => category.Name, StringComparer.CurrentCulture)
          .ToList();
      }
      catch
      {
        // A failure yields no categories, which gives an empty category text and the Wall shape.
        return new List<Category>();
      }
    }

    /// <summary>The first three category names and a count of the rest.</summary>
    static string JoinCategoryNames(List<Category> categories)
    {
      var names = categories.Select(category => category.Name).ToList();
      // Example: five names A, B, C, D, E give A, B and C joined by the az label, then the BA
      // label and 2.
      if (names.Count == 0)
        return string.Empty;
      if (names.Count <= 3)
        return string.Join(Labels.az(), names);

      return string.Join(Labels.az(), names.Take(3)) + Labels.BA() + (names.Count - 3).ToString();
    }

    /// <summary>Whether the template controls the filters of the views using it.</summary>
    static bool TemplateControlsFilters(View template)
    {
      if (template == null)
        return false;

      var filtersParam = new ElementId(BuiltInParameter.VIS_GRAPHICS_FILTERS);
      try
      {
        var ids = template.GetTemplateParameterIds();
        // A template that doesn't include the filters parameter at all leaves filters to its
        // views.
        if (ids == null || !ids.Any(id => id == filtersParam))
          return false;

        var free = template.GetNonControlledTemplateParameterIds();
        // Included but marked not controlled also leaves them free; only included and controlled
        // counts.
        return free == null || !free.Any(id => id == filtersParam);
      }
      catch
      {
        // When the template can't be read, its views are treated as not taking filter changes.
        return true;
      }
    }

    /// <summary>
    /// The view the filter's look is read from - a template before a view,
    /// then the lowest id.
    /// </summary>
    public static ElementId FindPreferredViewId(ViewIndex index, ElementId filterId)
    {
      if (index == null || filterId == null)
        return null;

      long key = IdToLong(filterId);
      ViewSnapshot best = null;

      // Only views that accept filter changes and already have the filter are candidates. Example:
      // a view 500 and a template 900 that both have it give 900; two templates 900 and 700 give
      // 700.
      foreach (var view in index.Views.Values)
      {
        if (view.Supports && view.Filters.Contains(key))
        {
          if (best == null || IsPreferred(view, best))
            best = view;
        }
      }

      // Null when no supporting view has the filter.
      return best == null ? null : best.Id;
    }

    static bool IsPreferred(ViewSnapshot candidate, ViewSnapshot current)
    {
      // A template outranks a view; between two of the same kind the lower integer id wins, so the
      // choice doesn't depend on dictionary order.
      if (candidate.IsTemplate != current.IsTemplate)
        return candidate.IsTemplate;

      return IdToLong(candidate.Id) < IdToLong(current.Id);
    }

    static View FindSourceView(Document doc, ViewIndex index, ElementId filterId)
    {
      var viewId = FindPreferredViewId(index, filterId);
      if (doc == null || viewId == null)
        return null;

      try
      {
        var view = doc.GetElement(viewId) as View;
        // The live view is checked again, as the index can lag behind the document; a view that
        // lost the filter counts as no source.
        return view != null && view.IsValidObject && view.GetFilters().Contains(filterId) ? view : null;
      }
      catch
      {
        return null;
      }
    }

    /// <summary>How the filter changes the graphics of its source view.</summary>
    public static FilterAppearance ReadFilterAppearance(Document doc, ViewIndex index, ElementId filterId, ElementCategory shape)
    {
      var appearance = new FilterAppearance { Shape = shape };
      var view = FindSourceView(doc, index, filterId);
      // Without a source the appearance keeps its defaults with HasSource false, so it reads as
      // Plain.
      if (view == null)
        return appearance;

      try
      {
        var overrides = view.GetFilterOverrides(filterId);
        // HasSource is set only after GetFilterOverrides has succeeded; a later failure returns a
        // fresh default appearance rather than a half-filled one.
        appearance.HasSource = true;
        appearance.SourceName = view.Name;
        appearance.SourceIsTemplate = view.IsTemplate;
        appearance.Visible = view.GetFilterVisibility(filterId);
        appearance.Enabled = view.GetIsFilterEnabled(filterId);
        appearance.Halftone = overrides.Halftone;
        // Clamped to 0-100, the range FilterAppearance documents.
        appearance.Transparency = Math.Max(0, Math.Min(100, overrides.Transparency));

        // Walls read cut graphics first and all others projection first; if the first side sets
        // nothing, the other side is read. Example: a wall filter with only a projection line
        // color gets false from the cut read, then the color from the projection read.
        bool cutFirst = shape == ElementCategory.Wall;
        if (!ReadLinesAndFill(doc, appearance, overrides, cutFirst))
          ReadLinesAndFill(doc, appearance, overrides, !cutFirst);

        // Other holds only the hidden patterns and detail level, which the line and fill fields
        // can't show; it is null when none of them is set.
        appearance.Other = OverrideCollector.DescribeOverrides(overrides).HiddenSummary();
        return appearance;
      }
      catch
      {
        return new FilterAppearance { Shape = shape };
      }
    }

    /// <summary>
    /// Reads the cut or the projection lines and pattern; false when none of
    /// them is set.
    /// </summary>
    static bool ReadLinesAndFill(Document doc, FilterAppearance appearance, OverrideGraphicSettings overrides, bool cut)
    {
      Color lineColor = cut ? overrides.CutLineColor : overrides.ProjectionLineColor;
      int weight = cut ? overrides.CutLineWeight : overrides.ProjectionLineWeight;
      bool dashed = IsSet(cut ? overrides.CutLinePatternId : overrides.ProjectionLinePatternId);
      ElementId patternId = cut ? overrides.CutForegroundPatternId : overrides.SurfaceForegroundPatternId;
      bool patternVisible = cut ? overrides.IsCutForegroundPatternVisible : overrides.IsSurfaceForegroundPatternVisible;
      Color patternColor = cut ? overrides.CutForegroundPatternColor : overrides.SurfaceForegroundPatternColor;

      // The foreground pattern wins; the background one is used only when the foreground is unset
      // or hidden.
      if (!IsSet(patternId) || !patternVisible)
      {
        patternId = cut ? overrides.CutBackgroundPatternId : overrides.SurfaceBackgroundPatternId;
        patternVisible = cut ? overrides.IsCutBackgroundPatternVisible : overrides.IsSurfaceBackgroundPatternVisible;
        patternColor = cut ? overrides.CutBackgroundPatternColor : overrides.SurfaceBackgroundPatternColor;
      }

      bool hasColor = lineColor != null && lineColor.IsValid;
      bool hasWeight = weight != OverrideGraphicSettings.InvalidPenNumber;
      bool hasFill = IsSet(patternId) && patternVisible;

      // Returning before any assignment leaves the appearance untouched for the read of the other
      // side.
      if (!hasColor && !hasWeight && !dashed && !hasFill)
        return false;

      appearance.Line = hasColor ? FilterAppearance.CreateBrush(lineColor.Red, lineColor.Green, lineColor.Blue) : null;
      appearance.Thick = hasWeight;
      appearance.Dashed = dashed;

      if (hasFill)
      {
        // A pattern element that can't be read counts as a pattern rather than solid; a missing or
        // invalid color leaves FillBrush null.
        appearance.Fill = IsSolidFill(doc, patternId) ? FillStyle.Solid : FillStyle.Pattern;
        appearance.FillBrush = patternColor != null && patternColor.IsValid
          ? FilterAppearance.CreateBrush(patternColor.Red, patternColor.Green, patternColor.Blue)
          : null;
      }

      return true;
    }

    static bool IsSet(ElementId id)
    {
      return id != null && id != ElementId.InvalidElementId;
    }

    static bool IsSolidFill(Document doc, ElementId patternId)
    {
      try
      {
        var element = doc.GetElement(patternId) as FillPatternElement;
        var pattern = element != null ? element.GetFillPattern() : null;
        return pattern != null && pattern.IsSolidFill;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Every view and template that accepts filters, marked where the filter
    /// is already added, templates first.
    /// </summary>
    public static List<FilterChoice> GetFilterChoices(ViewIndex index, ElementId filterId)
    {
      var choices = new List<FilterChoice>();
      if (index == null)
        return choices;

      // IdToLong yields an int value, so long.MinValue matches no filter and a null id marks
      // nothing as applied.
      long key = filterId != null ? IdToLong(filterId) : long.MinValue;

      foreach (var view in index.Views.Values)
      {
        // Views whose template controls filters are left out, as the filter can't be changed
        // there.
        if (view.Supports)
        {
          choices.Add(new FilterChoice
          {
            Id = view.Id,
            Name = view.Name,
            IsTemplate = view.IsTemplate,
            Kind = view.Kind,
            Applied = view.Filters.Contains(key)
          });
        }
      }

      choices.Sort(FilterChoice.Compare);
      return choices;
    }

    /// <summary>
    /// Adds the filter to the view at its place in the given order: the
    /// filters that come after it are taken off and added again behind it
    /// with their settings.
    /// </summary>
    static void AddFilterInOrder(View view, ElementId filterId, IList<long> order,
                                 OverrideGraphicSettings overrides, bool visible, bool enabled)
    {
      var moved = new List<SavedFilter>();

      if (order != null)
      {
        var current = view.GetOrderedFilters().ToList();
        // From the index FindNextIndex returns to the end, each filter on the view is saved with
        // its overrides, visibility and enabled state before it is removed, so its settings can be
        // put back afterwards.
        for (int i = IdOrdering.FindNextIndex(order, current.Select(IdToLong).ToList(), IdToLong(filterId)); i < current.Count; i++)
        {
          moved.Add(new SavedFilter
          {
            Id = current[i],
            Overrides = view.GetFilterOverrides(current[i]),
            Visible = view.GetFilterVisibility(current[i]),
            Enabled = view.GetIsFilterEnabled(current[i])
          });
        }

        foreach (var saved in moved)
          view.RemoveFilter(saved.Id);
      }

      // Added while the later filters are off the view, so re-adding them afterwards puts them
      // behind it.
      view.AddFilter(filterId);
      // With no overrides given, the new filter keeps the view's defaults, and visible and enabled
      // are not applied.
      if (overrides != null)
      {
        view.SetFilterOverrides(filterId, overrides);
        view.SetFilterVisibility(filterId, visible);
        view.SetIsFilterEnabled(filterId, enabled);
      }

      // Re-added in their former order with their saved settings.
      foreach (var saved in moved)
      {
        view.AddFilter(saved.Id);
        view.SetFilterOverrides(saved.Id, saved.Overrides);
        view.SetFilterVisibility(saved.Id, saved.Visible);
        view.SetIsFilterEnabled(saved.Id, saved.Enabled);
      }
    }

    /// <summary>
    /// Why the name can't be given to the filter, or null when it can.
    /// </summary>
    public static string ValidateFilterName(Document doc, ElementId filterId, string name)
    {
      if (doc == null || filterId == null)
        return null;

      string currentName = string.Empty;
      var otherNames = new List<string>();

      try
      {
        foreach (Element element in new FilteredElementCollector(doc).OfClass(typeof(FilterElement)))
        {
          if (element.Id == filterId)
            currentName = element.Name;
          else
            otherNames.Add(element.Name);
        }
      }
      catch
      {
      }

      // The shared name rules run first, and their message wins.
      string error = NameValidation.ValidateName(name, currentName, otherNames);
      if (error != null)
        return error;

      string trimmed = (name ?? string.Empty).Trim();
      // Keeping the current name, even in a different letter case, needs no uniqueness check.
      if (string.Equals(trimmed, currentName, StringComparison.OrdinalIgnoreCase))
        return null;

      // The document's own uniqueness check has the last word; if it throws, the name passes.
      try
      {
        if (!FilterElement.IsNameUnique(doc, trimmed))
          return Labels.ad() + trimmed + Labels.BF();
      }
      catch
      {
      }

      return null;
    }

    static string FilterLabel(Document doc, ElementId id)
    {
      try
      {
        var element = doc.GetElement(id);
        return element != null ? Labels.ad() + element.Name + Labels.aI() : Labels.BI() + IdToLong(id).ToString();
      }
      catch
      {
        return Labels.BI() + IdToLong(id).ToString();
      }
    }

    static string ViewLabel(Document doc, ElementId id)
    {
      try
      {
        var element = doc.GetElement(id);
        if (element == null)
          return Labels.Bi() + (id == null ? null : id.ToString());

        return Labels.ab() + element.Name + Labels.aI();
      }
      catch
      {
        return Labels.Bi() + (id == null ? null : id.ToString());
      }
    }

    /// <summary>
    /// The index keys ids by this integer value throughout.
    /// </summary>
    internal static long IdToLong(ElementId id)
    {
      return id.IntegerValue;
    }

    /// <summary>
    /// One filter's settings, held while it is off the view in AddFilterInOrder.
    /// </summary>
    sealed class SavedFilter
    {
      public ElementId Id;
      public OverrideGraphicSettings Overrides;
      public bool Visible;
      public bool Enabled;
    }
  }
}
