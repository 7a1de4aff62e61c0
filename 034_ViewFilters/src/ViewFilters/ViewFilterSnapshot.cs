using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ViewFilters
{
  /// <summary>
  /// One view or view template, as much as the tool needs later and no more.
  /// </summary>
  public sealed class ViewSnapshot
  {
    public ElementId Id;
    public string Name;
    public bool IsTemplate;

    /// <summary>The view type label.</summary>
    public string Kind;

    /// <summary>
    /// Zero when the view uses no template; ViewIndex keys views by this same integer form of the
    /// id.
    /// </summary>
    public long TemplateId;

    /// <summary>
    /// The integer ids of the filters added to the view.
    /// </summary>
    public HashSet<long> Filters = new HashSet<long>();

    /// <summary>
    /// Whether filters can be changed on it: a template always, a view only
    /// when the template it uses doesn't control its filters.
    /// </summary>
    public bool Supports;
  }

  /// <summary>
  /// A copy of the document's views, their filters and the usage counts (see
  /// <see cref="FilterService.LoadViewIndex(Document)"/>). Plain numbers and
  /// strings.
  /// </summary>
  public sealed class ViewIndex
  {
    /// <summary>
    /// Every view and view template, by the integer id they are keyed by.
    /// </summary>
    public Dictionary<long, ViewSnapshot> Views { get; } = new Dictionary<long, ViewSnapshot>();

    /// <summary>
    /// How many views and templates that accept filters have the parameter
    /// filter added - what the "views" column shows.
    /// </summary>
    public int CountSupportingViews(ElementId q)
    {
      // Matched on the integer form because the snapshots store filter ids as longs.
      long p = FilterService.IdToLong(q);
      int count = 0;

      foreach (var info in Views.Values)
      {
        // A view whose filters its template controls is left out of the count, even when the
        // filter is on it.
        if (info.Supports && info.Filters.Contains(p))
          count++;
      }

      return count;
    }
  }
}
