using System.Collections.Generic;
using Localization;

namespace ViewFilters
{
  /// <summary>
  /// Which overrides a filter's own source changes - sorted into the groups
  /// the right panel shows. Held as separate flags rather than just a list of
  /// names.
  /// </summary>
  public sealed class OverrideFlags
  {
    public bool ProjectionLineColor { get; set; }
    public bool ProjectionLinePattern { get; set; }
    public bool ProjectionLineWeight { get; set; }
    public bool CutLineColor { get; set; }
    public bool CutLinePattern { get; set; }
    public bool CutLineWeight { get; set; }

    public bool SurfacePattern { get; set; }
    public bool SurfaceHidden { get; set; }

    public bool CutPattern { get; set; }
    public bool CutHidden { get; set; }

    public bool DetailLevel { get; set; }
    public bool Halftone { get; set; }
    public bool Transparency { get; set; }

    /// <summary>
    /// The labels of the overrides that are set, in a fixed order.
    /// </summary>
    public List<string> ListLabels()
    {
      var names = new List<string>();

      if (ProjectionLineColor)
        names.Add(Labels.BN());
      if (ProjectionLinePattern)
        names.Add(Labels.Bn());
      if (ProjectionLineWeight)
        names.Add(Labels.BO());
      if (CutLineColor)
        names.Add(Labels.Bo());
      if (CutLinePattern)
        names.Add(Labels.BP());
      if (CutLineWeight)
        names.Add(Labels.Bp());

      // A hidden pattern outranks a set one, so one surface label shows, never both.
      if (SurfaceHidden)
        names.Add(Labels.BQ());
      else if (SurfacePattern)
        names.Add(Labels.Bq());

      // The same rule as for the surface: hidden wins over a set cut pattern.
      if (CutHidden)
        names.Add(Labels.BR());
      else if (CutPattern)
        names.Add(Labels.Br());

      if (DetailLevel)
        names.Add(Labels.BS());
      if (Halftone)
        names.Add(Labels.Bs());
      if (Transparency)
        names.Add(Labels.BT());

      return names;
    }

    /// <summary>Whether any of it is on.</summary>
    public bool Any { get { return ListLabels().Count > 0; } }

    /// <summary>
    /// The hidden patterns and the detail level, joined - null when none of
    /// them is set.
    /// </summary>
    public string HiddenSummary()
    {
      var names = new List<string>();

      if (SurfaceHidden)
        names.Add(Labels.BQ());
      if (CutHidden)
        names.Add(Labels.BR());
      if (DetailLevel)
        names.Add(Labels.BS());

      // Null rather than an empty string, so callers can test with IsNullOrEmpty and leave the
      // Other row out.
      return names.Count == 0 ? null : string.Join(Labels.az(), names);
    }
  }
}
