using System;
using Autodesk.Revit.DB;

namespace ViewFilters
{
  /// <summary>
  /// One view or template a filter can be added to, as the picker lists it.
  /// </summary>
  public class FilterChoice
  {
    public ElementId Id { get; set; }
    public string Name { get; set; }
    public bool IsTemplate { get; set; }
    public string Kind { get; set; }

    /// <summary>Whether the filter is already added to it.</summary>
    public bool Applied { get; set; }

    public string Display
    {
      get { return LabelCatalog.JoinWithPrefix(Name, IsTemplate, Kind); }
    }

    public string Title
    {
      get { return LabelCatalog.JoinWithPrefix(Name, IsTemplate, null); }
    }

    public override string ToString()
    {
      return Display;
    }

    /// <summary>Templates first, then by name, then by view type.</summary>
    public static int Compare(FilterChoice left, FilterChoice right)
    {
      // A template always sorts before a view, whatever the names.
      if (left.IsTemplate != right.IsTemplate)
        return left.IsTemplate ? -1 : 1;

      // Null names and kinds compare as empty, so they come first and never throw.
      int result = StringComparer.CurrentCulture.Compare(left.Name ?? string.Empty, right.Name ?? string.Empty);
      if (result != 0)
        return result;

      return StringComparer.CurrentCulture.Compare(left.Kind ?? string.Empty, right.Kind ?? string.Empty);
    }
  }
}
