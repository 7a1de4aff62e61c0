/*
 * Plain data holders for rebar placement: settings for section bars with stirrups, settings for
 * meshes, a per-host check and a run report. The report tallies counts and turns them into one
 * summary line built from string-table fragments.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace App.Rebar
{
public class SectionRebarSettings
{
public string MainBarType { get; set; } = string.Empty;


public double CoverMm { get; set; }

public int BarsAlongWidth { get; set; } = 2;


public int BarsAlongHeight { get; set; } = 2;


public bool MakeStirrups { get; set; } = true;


public string StirrupBarType { get; set; } = string.Empty;


public double StirrupSpacingMm { get; set; } = 200.0;


public double EdgeSpacingMm { get; set; } = 100.0;


public double EdgeZoneMm { get; set; } = 1000.0;


public string StirrupHookType { get; set; } = string.Empty;


public ElementId MainBarTypeId { get; set; }

public ElementId StirrupBarTypeId { get; set; }

public ElementId StirrupHookTypeId { get; set; }

public double MainExtensionMm { get; set; }

public ConflictPolicy Existing { get; set; }
}
public class MeshRebarSettings
{
public string BarType { get; set; } = string.Empty;


public string HookType { get; set; } = string.Empty;


public double MajorSpacingMm { get; set; } = 200.0;


public double MinorSpacingMm { get; set; } = 200.0;


public double CoverMm { get; set; }

public bool BothLayers { get; set; } = true;


public ElementId BarTypeId { get; set; }

public ElementId HookTypeId { get; set; }

public ElementId AreaTypeId { get; set; }

public ConflictPolicy Existing { get; set; }
}
public class PlacementCheck
{
public string Display { get; set; }

public string Detail { get; set; }

public string Problem { get; set; }

/// <summary>
/// A host is buildable exactly when no problem text is set; null and empty both count as no
/// problem.
/// </summary>
public bool CanBuild => string.IsNullOrEmpty(Problem);

/// <summary>
/// Returns an empty string instead of null when no display text is set.
/// </summary>
public override string ToString()
{
return Display ?? string.Empty;
}
}
public class RebarRunReport
{
public int Hosts { get; set; }

public int MainBars { get; set; }

public int Stirrups { get; set; }

public int Meshes { get; set; }

public int Removed { get; set; }

public int Foreign { get; set; }

public int Skipped { get; set; }

public int Busy { get; set; }

/// <summary>
/// The list is getter-only and created empty, so callers can append failures but cannot replace the
/// list.
/// </summary>
public List<string> Failures { get; } = new List<string>();


public string Note { get; set; }

/// <summary>
/// For example, Hosts=2, MainBars=8 and all other counts zero gives Text271 + "2" + Text272 +
/// Text265 + "8". When nothing was placed, the host count and Removed are left out and Text270
/// leads instead. The foreign, skipped, busy and note parts are appended in either case.
/// </summary>
public string Summary
{
get
{
List<string> placed = new List<string>();
if (MainBars > 0)
{
placed.Add(Resources.StringTable.Text265() + MainBars);
}
if (Stirrups > 0)
{
placed.Add(Resources.StringTable.Text266() + Stirrups);
}
if (Meshes > 0)
{
placed.Add(Resources.StringTable.Text267() + Meshes);
}
// A null from FormatPosition drops the foreign part entirely.
string foreignPart = GroupingHelper.FormatPosition(Foreign);
string notPlaced = ((foreignPart == null) ? string.Empty : (Resources.StringTable.Text185() + foreignPart)) + ((Skipped > 0) ? (Resources.StringTable.Text268() + Skipped) : string.Empty) + ((Busy > 0) ? (Resources.StringTable.Text269() + Busy) : string.Empty);
string notePart = (string.IsNullOrEmpty(Note) ? string.Empty : (Resources.StringTable.Text185() + Note));
if (placed.Count == 0)
{
return Resources.StringTable.Text270() + notPlaced + notePart;
}
return Resources.StringTable.Text271() + Hosts + Resources.StringTable.Text272() + string.Join(Resources.StringTable.Text190(), placed) + ((Removed > 0) ? (Resources.StringTable.Text273() + Removed) : string.Empty) + notPlaced + notePart;
}
}
}
}
