using System.Collections.Generic;
using System.Linq;
using App.Relations;

namespace App.Model;

/// <summary>
/// Levels and grids of a document, each collected once on demand.
/// </summary>
internal sealed class LevelFinder
{
    List<Autodesk.Revit.DB.Level> _levels;
    List<GridLine> _grids;

    public LevelFinder(Autodesk.Revit.DB.Document doc) { Doc = doc; }

    public Autodesk.Revit.DB.Document Doc { get; }

    /// <summary>
    /// Searches a zero-height range at h.
    /// </summary>
    public Autodesk.Revit.DB.Level GetLevelAt(double h) => FindLevelWithin(h, h, false);

    /// <summary>
    /// The level the search finds for elevation <paramref name="h"/> up to <paramref name="top"/>; null when it
    /// finds none.
    /// </summary>
    public Autodesk.Revit.DB.Level FindLevelWithin(double h, double top, bool index)
    {
        // Levels are read once per finder, so levels added to the document later are not seen.
        if (_levels == null) _levels = SleevePlacement.GetLevels(Doc);
        // A negative index means the search found no level, and the result is null.
        int at = LevelSearch.FindNearestLevel(_levels.Select(v => v.ProjectElevation).ToList(), h, top, index);
        return at >= 0 ? _levels[at] : null;
    }

    public System.Collections.Generic.List<GridLine> Grids
    {
        // Grids are collected on first access and then reused for the life of this finder.
        get { return _grids ?? (_grids = ClashFinder.CollectGrids(Doc, null)); }
    }
}
