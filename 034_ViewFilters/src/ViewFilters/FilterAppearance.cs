using Localization;

namespace ViewFilters
{
  /// <summary>
  /// The look of one filter as read out of its source view - <see cref="Other"/>
  /// collects what the other rows don't show.
  /// </summary>
  public sealed class FilterAppearance
  {
    public ElementCategory Shape { get; set; }

    /// <summary>The source view the rows are read from.</summary>
    public string SourceName { get; set; }

    /// <summary>Whether that source is a template, for the icon in front of it.</summary>
    public bool SourceIsTemplate { get; set; }

    public System.Windows.Media.Brush Line { get; set; }

    /// <summary>Whether a line weight is set.</summary>
    public bool Thick { get; set; }

    /// <summary>Whether a line pattern is set.</summary>
    public bool Dashed { get; set; }
    public string Other { get; set; }

    public FillStyle Fill { get; set; }
    public System.Windows.Media.Brush FillBrush { get; set; }
    public bool Halftone { get; set; }
    /// <summary>The transparency, 0-100.</summary>
    public int Transparency { get; set; }
    public bool Visible { get; set; } = true;
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Whether a view the filter is added to was found to read it from.
    /// </summary>
    public bool HasSource { get; set; }

    /// <summary>Whether it changes anything beyond hiding what it filters.</summary>
    public bool Changes
    {
      get
      {
        // Visibility and the enabled switch are not counted here; they are weighed in Hides and
        // Plain.
        return Line != null || Thick || Dashed || Fill != FillStyle.None ||
               Halftone || Transparency > 0 || !string.IsNullOrEmpty(Other);
      }
    }

    /// <summary>Hides what it filters over, in the source view.</summary>
    public bool Hides { get { return HasSource && Enabled && !Visible; } }

    /// <summary>
    /// Leaves the view alone - without a source it takes nothing from it, a
    /// disabled one does nothing either way, and a visible one that changes
    /// nothing hides nothing.
    /// </summary>
    public bool Plain { get { return !HasSource || !Enabled || (Visible && !Changes); } }

    /// <summary>A frozen solid brush of the given color.</summary>
    public static System.Windows.Media.Brush CreateBrush(byte red, byte green, byte blue)
    {
      var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(red, green, blue));
      // Frozen so the brush can be shared and used from a thread other than the one that made it.
      brush.Freeze();
      return brush;
    }

    /// <summary>The one-line summary of what the filter does in its source view.</summary>
    public static string Describe(FilterAppearance appearance)
    {
      if (appearance == null)
        return Labels.BJ();
      if (!appearance.HasSource)
        return Labels.Bj();

      string text = Labels.BK() + (appearance.SourceIsTemplate ? Labels.BC() : Labels.Bb()) +
                    Labels.Bc() + appearance.SourceName + Labels.aI();

      // The checks run from the strongest case down: a disabled filter is described as such even
      // when it hides or overrides.
      if (!appearance.Enabled)
        return text + Labels.Bk();
      if (!appearance.Visible)
        return text + Labels.BL();
      if (!appearance.Changes)
        return text + Labels.Bl();
      // The hidden patterns and detail level are added in the middle of the text only when there
      // are any.
      if (!string.IsNullOrEmpty(appearance.Other))
        return text + Labels.BM() + appearance.Other + Labels.Bm();

      return text + Labels.Bm();
    }
  }
}
