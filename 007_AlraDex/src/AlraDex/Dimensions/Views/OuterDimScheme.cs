using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using AlraDex.Core.Views;
using Resources;

namespace AlraDex.Dimensions.Views {
  /// <summary>
  /// A preview of the outer-dimension settings: a fixed sample house with the chains
  /// each chosen side would get, stacked outward from the façade. The façades and
  /// overall span are what is being dimensioned; the window openings only ride along
  /// when "all openings" asks.
  /// </summary>
  public sealed class OuterDimScheme : SchemeElement {
    /// <summary>The most chains the preview draws on a side.</summary>
    public const int MaxShown = 6;

    // The sample house, in card pixels.
    private const double Wall = 4;
    private static readonly Rect House = new Rect(84, 58, 72, 44);
    private static readonly double[] WindowsX = { 94, 104, 134, 146 };
    private const double Bearing = 120;                 // the party wall, vertical
    private const double BearingHalf = 1.5;
    private const double Partition = 82;                // the interior partition, horizontal
    private const double PartitionHalf = 1;
    private static readonly double[] WindowsY = { 74, 86 };
    private static readonly double[] AxesX = { 86, 120, 154 };
    private static readonly double[] AxesY = { 60, 100 };

    /// <summary>
    /// Indexed by side number everywhere below: 0 top, 1 bottom, 2 left, 3 right; Draw, DrawOff and
    /// Points all rely on this order.
    /// </summary>
    private bool[] _sides = { true, false, false, false };  // top, bottom, left, right
    /// <summary>
    /// Holds only chains with content, in screen order; index i here is the i-th gap outward from
    /// the façade.
    /// </summary>
    private IList<OuterChain> _chains = new OuterChain[0];

    public OuterDimScheme() {
      Width = 240;
      Height = 160;
    }

    /// <summary>The hosting window's scheme: the sides on, and the chains in screen order.</summary>
    public void Show(bool top, bool bottom, bool left, bool right,
                     IList<OuterChain> chains) {
      // Replaced wholesale rather than edited, so a later Show never mixes old and new sides.
      _sides = new[] { top, bottom, left, right };
      var shown = new List<OuterChain>();
      if (chains != null)
        foreach (var chain in chains)
          if (chain != null && chain.HasContent) shown.Add(chain);
      // Null and empty chains are dropped here, so the preview never counts or draws them and
      // Hidden counts only real chains.
      _chains = shown;
      InvalidateVisual();
    }

    /// <summary>
    /// The configuration the scheme previews: the same sides and the same chains in
    /// the same order from the façade out. Null reads as the blank default.
    /// </summary>
    public static readonly DependencyProperty ConfigProperty =
      DependencyProperty.Register(StringTable.GetString120(), typeof(OuterDimConfig),
        typeof(OuterDimScheme), new PropertyMetadata(null, (o, e) =>
          ((OuterDimScheme)o).Show((OuterDimConfig)e.NewValue)));

    /// <summary>The parent-window configuration the property feeds in.</summary>
    public OuterDimConfig Config {
      get { return (OuterDimConfig)GetValue(ConfigProperty); }
      set { SetValue(ConfigProperty, value); }
    }

    /// <summary>
    /// A null config draws no sides and no chains, the same as the blank default.
    /// </summary>
    private void Show(OuterDimConfig config) {
      if (config == null) {
        Show(false, false, false, false, null);
        return;
      }
      Show(config.SideTop, config.SideBottom, config.SideLeft, config.SideRight,
           config.Chains);
    }

    /// <summary>The scheme's sentence, length-checked by the hosting window's tests.</summary>
    public static string Describe(OuterDimConfig config) {
      // Null config gives an empty sentence rather than "no sides, 0 chains".
      if (config == null) return string.Empty;
      var sides = new List<string>();
      if (config.SideTop) sides.Add(StringTable.GetString105());
      if (config.SideBottom) sides.Add(StringTable.GetString106());
      if (config.SideLeft) sides.Add(StringTable.GetString107());
      if (config.SideRight) sides.Add(StringTable.GetString108());
      // Counted with the same filter Show uses, so the sentence and the picture agree on the
      // number.
      int shown = 0;
      if (config.Chains != null)
        foreach (var chain in config.Chains)
          if (chain != null && chain.HasContent) shown++;
      string joined;
      if (sides.Count == 0) {
        joined = StringTable.GetString109();
      } else {
        joined = sides[0];
        for (int i = 1; i < sides.Count; i++)
          joined += (i == sides.Count - 1 ? StringTable.GetString111() : StringTable.GetString110()) + sides[i];
        // Capitalises only the first letter of the joined list; the later sides keep the case of
        // their strings.
        joined = char.ToUpper(joined[0]) + joined.Substring(1);
      }
      string text = joined + StringTable.GetString110() + Chains(shown) + StringTable.GetString69();
      // Past the cap, the sentence notes how many are not drawn; with 8 chains and MaxShown 6,
      // that is 2.
      if (shown > MaxShown)
        text += StringTable.GetString112() + MaxShown + StringTable.GetString113() + (shown - MaxShown) + StringTable.GetString102();
      return text + StringTable.GetString114();
    }

    private static string Chains(int n) {
      // Teens are checked before the last digit, so 11 to 14 never take the singular or few form:
      // 1 and 21 take one noun, 2 to 4 and 22 another, 11, 12 and 5 to 9 the third.
      var noun = n % 100 >= 11 && n % 100 <= 14 ? StringTable.GetString115()
        : n % 10 == 1 ? StringTable.GetString117()
        : n % 10 >= 2 && n % 10 <= 4 ? StringTable.GetString116()
        : StringTable.GetString115();
      return n + StringTable.GetString53() + noun;
    }

    /// <summary>Chains the deepness cap leaves off the picture (the "+ n more").</summary>
    public int Hidden { get { return Math.Max(0, _chains.Count - MaxShown); } }

    // Gaps between chains, in card pixels: each chain's offset scaled by PxPerMm and
    // kept between MinGap and MaxGap, with the whole stack shrunk to fit MaxStack.
    private const double PxPerMm = 0.96;
    private const double MinGap = 5;
    private const double MaxGap = 16;
    private const double MaxStack = 38;

    protected override void Draw(DrawingContext dc, SchemeInk ink) {
      // Every on side gets the same gap list, so all sides stack identically.
      var gaps = Gaps();
      double stack = 0;
      foreach (double gap in gaps) stack += gap;
      DrawPlan(dc, ink);
      DrawAxes(dc, ink, stack);
      for (int side = 0; side < 4; side++) {
        if (!_sides[side]) {
          // With no chains the ghost line sits 10 px out, which matches the unset-offset default.
          DrawOff(dc, ink, side, gaps.Count > 0 ? gaps[0] : 10);
          continue;
        }
        double offset = 0;
        // gaps never has more than MaxShown entries, so chains past the cap are skipped here.
        for (int i = 0; i < gaps.Count; i++) {
          offset += gaps[i];
          var points = Points(side, _chains[i]);
          if (points.Count >= 2)
            SchemeDraw.Dimension(dc, ink, points, side == 0 || side == 3 ? -offset : offset,
              null, SchemeRole.New);
        }
      }
    }

    // Each side's gaps from the plan out, capped to what the card can carry.
    private List<double> Gaps() {
      var gaps = new List<double>();
      for (int i = 0; i < _chains.Count && i < MaxShown; i++) {
        // A zero or negative offset counts as 10 mm.
        double mm = _chains[i].OffsetMm;  // unset offsets count as 10 mm
        // For example, 10 mm gives 9.6 px, 3 mm gives 2.88 and is raised to 5, and 20 mm gives
        // 19.2 and is cut to 16.
        gaps.Add(Math.Max(MinGap, Math.Min(MaxGap, (mm > 0 ? mm : 10) * PxPerMm)));
      }
      double total = 0;
      foreach (double gap in gaps) total += gap;
      // Scaled in proportion, so the order of gap sizes stays the same. Six 16 px gaps total 96,
      // and each shrinks to 16 × 38/96 ≈ 6.33. After scaling, a gap can fall below MinGap.
      if (total > MaxStack)
        for (int i = 0; i < gaps.Count; i++) gaps[i] *= MaxStack / total;
      return gaps;
    }

    // The house: its wall ring, the room, the party wall and one interior partition.
    private void DrawPlan(DrawingContext dc, SchemeInk ink) {
      var wall = ink.Pen(SchemeRole.Body, 1.5);
      var thin = ink.Pen(SchemeRole.Thin, 1);
      var core = new Rect(House.Left + Wall, House.Top + Wall,
                          House.Width - Wall * 2, House.Height - Wall * 2);
      dc.DrawRectangle(ink.Fill, wall, House);             // the cell's wall rings
      dc.DrawRectangle(ink.Card, thin, core);              // the room
      dc.DrawRectangle(ink.Fill, thin, new Rect(            // the party wall
        Bearing - BearingHalf, core.Top, BearingHalf * 2, core.Height));
      // The partition runs from the room's left face to the party wall's left face and stops
      // there.
      dc.DrawRectangle(ink.Fill, thin, new Rect(            // the partition
        core.Left, Partition - PartitionHalf, Bearing - BearingHalf - core.Left, PartitionHalf * 2));
      // Windows: two in the top wall, two in the bottom, one in each end wall.
      // Along means running in x; across, in y.
      for (int i = 0; i < WindowsX.Length; i += 2) {
        // Windows come in pairs: entries 0–1 and 2–3 of WindowsX are one window each.
        Window(dc, ink, thin, new Rect(WindowsX[i], House.Top, WindowsX[i + 1] - WindowsX[i], Wall), true);
        Window(dc, ink, thin, new Rect(WindowsX[i], core.Bottom, WindowsX[i + 1] - WindowsX[i], Wall), true);
      }
      Window(dc, ink, thin, new Rect(House.Left, WindowsY[0], Wall, WindowsY[1] - WindowsY[0]), false);
      Window(dc, ink, thin, new Rect(core.Right, WindowsY[0], Wall, WindowsY[1] - WindowsY[0]), false);
    }

    private static void Window(DrawingContext dc, SchemeInk ink, Pen thin, Rect r, bool horizontal) {
      dc.DrawRectangle(ink.Card, null, r);                 // open in the wall
      // A pane in the wall's own glazing bands, so a window reads as windows, not
      // as bare gaps between full-thickness walls.
      if (horizontal) {
        dc.DrawLine(thin, new Point(r.Left, r.Top), new Point(r.Left, r.Bottom));
        dc.DrawLine(thin, new Point(r.Right, r.Top), new Point(r.Right, r.Bottom));
        dc.DrawLine(thin, new Point(r.Left, r.Top + 1.3), new Point(r.Right, r.Top + 1.3));
        dc.DrawLine(thin, new Point(r.Left, r.Bottom - 1.3), new Point(r.Right, r.Bottom - 1.3));
      } else {
        dc.DrawLine(thin, new Point(r.Left, r.Top), new Point(r.Right, r.Top));
        dc.DrawLine(thin, new Point(r.Left, r.Bottom), new Point(r.Right, r.Bottom));
        dc.DrawLine(thin, new Point(r.Left + 1.3, r.Top), new Point(r.Left + 1.3, r.Bottom));
        dc.DrawLine(thin, new Point(r.Right - 1.3, r.Top), new Point(r.Right - 1.3, r.Bottom));
      }
    }

    private void DrawAxes(DrawingContext dc, SchemeInk ink, double stack) {
      // On a dimensioned side the axis runs 4 past the outermost chain; elsewhere 8 past the wall.
      double extra = stack + 4;
      for (int i = 0; i < AxesX.Length; i++) {
        double sideTop = _sides[0] ? House.Top - extra : House.Top - 8;
        double sideBottom = _sides[1] ? House.Bottom + extra : House.Bottom + 8;
        // Drawn from bottom to top, so Bubble is given bottom as start and top as end.
        SchemeDraw.Axis(dc, ink, new Point(AxesX[i], sideBottom), new Point(AxesX[i], sideTop),
          (i + 1).ToString(), Bubble(_sides[1], _sides[0]), SchemeRole.Muted);
      }
      var numbers = new[] { StringTable.GetString118(), StringTable.GetString119() };
      for (int i = 0; i < AxesY.Length; i++) {
        double start = _sides[2] ? House.Left - extra : House.Left - 8;
        double end = _sides[3] ? House.Right + extra : House.Right + 8;
        SchemeDraw.Axis(dc, ink, new Point(start, AxesY[i]), new Point(end, AxesY[i]),
          numbers[i], Bubble(_sides[2], _sides[3]), SchemeRole.Muted);
      }
    }

    private static SchemeBubble Bubble(bool start, bool end) {
      return start && end ? SchemeBubble.Both
           : start ? SchemeBubble.Start
           : end ? SchemeBubble.End
           : SchemeBubble.None;
    }

    // A side left off: a ghost line one gap out from its edge of the house.
    private static void DrawOff(DrawingContext dc, SchemeInk ink, int side, double gap) {
      var pen = ink.Pen(SchemeRole.Hint, 1, SchemeDraw.GhostDash);
      switch (side) {
      case 0: dc.DrawLine(pen, new Point(House.Left, House.Top - gap), new Point(House.Right, House.Top - gap)); break;
      case 1: dc.DrawLine(pen, new Point(House.Left, House.Bottom + gap), new Point(House.Right, House.Bottom + gap)); break;
      case 2: dc.DrawLine(pen, new Point(House.Left - gap, House.Top), new Point(House.Left - gap, House.Bottom)); break;
      case 3: dc.DrawLine(pen, new Point(House.Right + gap, House.Top), new Point(House.Right + gap, House.Bottom)); break;
      }
    }

    // One side's chain as stations along its own edge: the façade faces, the overall
    // span, the opening edges only when "all openings" asked, and the axes picked for
    // the references.
    private static List<Point> Points(int side, OuterChain chain) {
      bool horizontal = side == 0 || side == 1;  // runs in x along the top or bottom edge
      var stations = new SortedSet<double>();
      double start = horizontal ? House.Left : House.Top;
      double end = horizontal ? House.Right : House.Bottom;
      // Wall and overall chains both take just the two outer faces here; a SortedSet merges
      // stations that repeat.
      if (chain.Walls || chain.Overall) { stations.Add(start); stations.Add(end); }
      if (chain.Openings) foreach (var x in horizontal ? WindowsX : WindowsY) stations.Add(x);
      if (chain.Intersecting) {
        // The party wall's faces along the top and bottom; the partition's along the left only.
        if (horizontal) { stations.Add(118.5); stations.Add(121.5); }
        else if (side == 2) { stations.Add(81); stations.Add(83); }
      }
      var axes = horizontal ? AxesX : AxesY;
      if (chain.Grids) foreach (var a in axes) stations.Add(a);
      else if (chain.OuterGrids) { stations.Add(axes[0]); stations.Add(axes[axes.Length - 1]); }
      double edge = side == 2 ? House.Left : side == 1 ? House.Bottom : side == 0 ? House.Top : House.Right;
      var points = new List<Point>();
      // Points come in ascending order along the edge, because the set sorts them.
      foreach (var s in stations) points.Add(horizontal ? new Point(s, edge) : new Point(edge, s));
      return points;
    }
  }
}
