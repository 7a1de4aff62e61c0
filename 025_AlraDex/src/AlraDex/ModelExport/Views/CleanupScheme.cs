/*
 * Holds a set of model-cleanup options as dependency properties and draws a fixed 240 by 160
 * diagram showing which kinds of items those options remove and which they keep. Removes is the
 * single point that maps an item key to its option, and every drawing method asks it before
 * choosing a style. Draw lays out fixed tiles for links, rooms, types, sheets and an export view,
 * then a four-column grid of view-type tiles. Removed items get a faint pictogram under a ghost
 * box, and kept items get a selected box with a normal pictogram on top. Danger-coloured crosses
 * mark deleted sheets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using App;
using App.Strings;
using AlraDex.Core.Views;

namespace AlraDex.ModelExport.Views
{
  /// <summary>
  /// Every drawing decision is recomputed from the current property values each time Draw runs; the
  /// class keeps no other drawing state.
  /// </summary>
  public sealed class CleanupScheme : SchemeElement
  {
    /// <summary>
    /// The tri-state options default to false. Removes only treats an exact true as "remove", so
    /// null behaves like false.
    /// </summary>
    public static readonly DependencyProperty PurgeUnusedProperty =
      Register(StringTable.StringAt20(), (bool?)false, typeof(CleanupScheme));
    public static readonly DependencyProperty DeleteRvtLinksProperty =
      Register(StringTable.StringAt21(), (bool?)false, typeof(CleanupScheme));
    /// <summary>
    /// Free text that LinkClosed tests for any non-whitespace content.
    /// </summary>
    public static readonly DependencyProperty LinkMasksProperty =
      Register(StringTable.StringAt22(), (string)null, typeof(CleanupScheme));

    public string LinkMasks
    {
      get { return (string)GetValue(LinkMasksProperty); }
      set { SetValue(LinkMasksProperty, value); }
    }
    /// <summary>
    /// Registered as a plain bool with default true, unlike the nullable options.
    /// </summary>
    public static readonly DependencyProperty GeometryExportProperty =
      Register(StringTable.StringAt23(), true, typeof(CleanupScheme));

    public bool GeometryExport
    {
      get { return (bool)GetValue(GeometryExportProperty); }
      set { SetValue(GeometryExportProperty, value); }
    }
    public static readonly DependencyProperty DeleteDwgLinksProperty =
      Register(StringTable.StringAt24(), (bool?)false, typeof(CleanupScheme));
    public static readonly DependencyProperty DeleteUnplacedRoomsProperty =
      Register(StringTable.StringAt25(), (bool?)false, typeof(CleanupScheme));
    /// <summary>
    /// Text that ViewTypes.ParseKeys turns into the view-type keys Removes falls back to.
    /// </summary>
    public static readonly DependencyProperty GroupsProperty =
      Register(StringTable.StringAt26(), (string)null, typeof(CleanupScheme));

    public static readonly DependencyProperty DeleteAllSheetsProperty =
      Register(StringTable.StringAt27(), (bool?)false, typeof(CleanupScheme));
    public static readonly DependencyProperty DeleteEmptySheetsProperty =
      Register(StringTable.StringAt28(), (bool?)false, typeof(CleanupScheme));

    public bool? PurgeUnused
    {
      get { return (bool?)GetValue(PurgeUnusedProperty); }
      set { SetValue(PurgeUnusedProperty, value); }
    }

    public bool? DeleteRvtLinks
    {
      get { return (bool?)GetValue(DeleteRvtLinksProperty); }
      set { SetValue(DeleteRvtLinksProperty, value); }
    }

    /// <summary>
    /// Fixed layout rectangles in element coordinates. The top row ends at x 234 and the lower
    /// sheet tiles end at y 152, inside the 240 by 160 size set in the constructor.
    /// </summary>
    public static readonly Rect RvtLink = new Rect(6, 6, 52, 34);
    public static readonly Rect DwgLink = new Rect(64, 6, 52, 34);
    public static readonly Rect Room = new Rect(122, 6, 52, 34);
    public static readonly Rect Types = new Rect(180, 6, 54, 34);
    public static readonly Rect Sheet = new Rect(6, 50, 88, 62);
    public static readonly Rect EmptySheet = new Rect(6, 118, 48, 34);
    public static readonly Rect ExportView = new Rect(62, 118, 32, 34);
    /// <summary>
    /// Geometry of the view-type grid that begins to the right of the sheet tile. Each tile is 30
    /// square, with a step of 34 across and 36 down.
    /// </summary>
    const double TilesLeft = 102, TilesTop = 50, Tile = 30, TileGapX = 4, TileGapY = 6;

    public bool? DeleteDwgLinks
    {
      get { return (bool?)GetValue(DeleteDwgLinksProperty); }
      set { SetValue(DeleteDwgLinksProperty, value); }
    }

    public bool? DeleteUnplacedRooms
    {
      get { return (bool?)GetValue(DeleteUnplacedRoomsProperty); }
      set { SetValue(DeleteUnplacedRoomsProperty, value); }
    }

    public string Groups
    {
      get { return (string)GetValue(GroupsProperty); }
      set { SetValue(GroupsProperty, value); }
    }

    public bool? DeleteAllSheets
    {
      get { return (bool?)GetValue(DeleteAllSheetsProperty); }
      set { SetValue(DeleteAllSheetsProperty, value); }
    }

    public bool? DeleteEmptySheets
    {
      get { return (bool?)GetValue(DeleteEmptySheetsProperty); }
      set { SetValue(DeleteEmptySheetsProperty, value); }
    }

    /// <summary>
    /// The size matches the fixed rectangles above, since nothing scales them.
    /// </summary>
    public CleanupScheme()
    {
      Width = 240;
      Height = 160;
    }

    /// <summary>
    /// Fixed keys are tested first, so a fixed key that also appears in Groups is still decided by
    /// its own option. Any other key is looked up in the parsed Groups list.
    /// </summary>
    public bool Removes(string item)
    {
      if (item == StringTable.StringAt13()) return DeleteRvtLinks == true;
      if (item == StringTable.StringAt14()) return DeleteDwgLinks == true;
      if (item == StringTable.StringAt15()) return DeleteUnplacedRooms == true;
      if (item == StringTable.StringAt16()) return PurgeUnused == true;
      if (item == StringTable.StringAt17()) return DeleteAllSheets == true;
      // Removing all sheets also counts as removing empty sheets, so DrawEmptySheet crosses its
      // tile in either case.
      if (item == StringTable.StringAt18()) return DeleteAllSheets == true || DeleteEmptySheets == true;
      // This key is never reported as removed, whatever the options say.
      if (item == StringTable.StringAt19()) return false;
      // The Groups text is parsed again on every call, and Draw calls this once per tile.
      return ViewTypes.ParseKeys(Groups).Contains(item);
    }

    /// <summary>
    /// Tiles are placed by enumeration index in rows of four. For example, index 5 gives column 1
    /// and row 1, so x = 102 + 34 = 136 and y = 50 + 36 = 86. ToDictionary throws during type
    /// initialisation if ViewTypes.All holds a duplicate key.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Rect> Tiles = ViewTypes.All
      .Select((s, i) => new { s.Key, r = new Rect(TilesLeft + i % 4 * (Tile + TileGapX), TilesTop + (i / 4) * (Tile + TileGapY), Tile, Tile) })
      .ToDictionary(t => t.Key, t => t.r, StringComparer.Ordinal);
    /// <summary>
    /// Draw skips view types that have no entry here. Cube is wrapped in a lambda because it takes
    /// no ink argument.
    /// </summary>
    static readonly Dictionary<string, Action<DrawingContext, SchemeInk, Pen, Rect>> Pictograms =
      new Dictionary<string, Action<DrawingContext, SchemeInk, Pen, Rect>>(StringComparer.Ordinal)
      {
        [StringTable.StringAt29()] = Plan, [StringTable.StringAt30()] = CeilingPlan, [StringTable.StringAt31()] = StructuralPlan, [StringTable.StringAt32()] = AreaPlan,
        [StringTable.StringAt33()] = Section, [StringTable.StringAt34()] = Elevation, [StringTable.StringAt35()] = Detail, [StringTable.StringAt36()] = (dc, i, p, r) => Cube(dc, p, r),
        [StringTable.StringAt37()] = Drafting, [StringTable.StringAt38()] = Legend, [StringTable.StringAt39()] = Table, [StringTable.StringAt40()] = Picture,
      };

    /// <summary>
    /// The square's side is the shorter side of r, centred horizontally and top-aligned. With
    /// Room's inner 40 by 22 it is 22, offset 9 to the right.
    /// </summary>
    static void UnplacedRoom(DrawingContext dc, SchemeInk ink, Pen pen, Rect r)
    {
      var s = Math.Min(r.Width, r.Height);
      var square = new Rect(r.X + (r.Width - s) / 2, r.Y, s, s);
      // The dash pattern is a new pen copied from the given brush and thickness, so the caller's
      // pen is not changed.
      dc.DrawRectangle(null, new Pen(pen.Brush, pen.Thickness) { DashStyle = new DashStyle(new double[] { 2, 1.5 }, 0) }, square);
      dc.DrawLine(pen, square.TopLeft, square.BottomRight);
      dc.DrawLine(pen, square.BottomLeft, square.TopRight);
    }

    /// <summary>
    /// Three squares separated by TileGapX, sized to fit both the height and the width.
    /// </summary>
    static void UnusedTypes(DrawingContext dc, SchemeInk ink, Pen pen, Rect r)
    {
      var n = 3;
      // For the Types inner rect of 42 by 22, cell = min(22, (42 - 8) / 3) ≈ 11.33, so the row
      // fills the width exactly and sits about 5.3 down.
      var cell = Math.Min(r.Height, (r.Width - (n - 1) * TileGapX) / n);
      var top = r.Y + (r.Height - cell) / 2;
      for (var i = 0; i < n; i++)
        dc.DrawRectangle(null, pen, new Rect(r.X + (r.Width - n * cell - (n - 1) * TileGapX) / 2 + i * (cell + TileGapX), top, cell, cell));
    }

    /// <summary>
    /// A room outline with a wall at 58% of the width and a half-height wall to its left.
    /// </summary>
    static void Plan(DrawingContext dc, SchemeInk ink, Pen pen, Rect r)
    {
      dc.DrawRectangle(null, pen, r);
      var x = r.X + r.Width * 0.58;
      dc.DrawLine(pen, new Point(x, r.Top), new Point(x, r.Bottom));
      dc.DrawLine(pen, new Point(r.Left, r.Y + r.Height * 0.5), new Point(x, r.Y + r.Height * 0.5));
    }
    /// <summary>
    /// The grid lines use a thinner pen that keeps the caller's dash style, so a dashed call stays
    /// dashed.
    /// </summary>
    static void CeilingPlan(DrawingContext dc, SchemeInk ink, Pen pen, Rect r)
    {
      dc.DrawRectangle(null, pen, r);
      var fine = new Pen(pen.Brush, 0.7) { DashStyle = pen.DashStyle };
      for (var i = 1; i < 3; i++) dc.DrawLine(fine, new Point(r.X + r.Width * i / 3, r.Top), new Point(r.X + r.Width * i / 3, r.Bottom));
      dc.DrawLine(fine, new Point(r.Left, r.Y + r.Height / 2), new Point(r.Right, r.Y + r.Height / 2));
    }
    static void StructuralPlan(DrawingContext dc, SchemeInk ink, Pen pen, Rect r)
    {
      dc.DrawRectangle(null, pen, r);
      // Filled 5 by 5 squares centred on each corner stick out 2.5 beyond r on every side.
      foreach (var corner in new[] { r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight })
        dc.DrawRectangle(pen.Brush, null, new Rect(corner.X - 2.5, corner.Y - 2.5, 5, 5));
    }
    /// <summary>
    /// Diagonal hatching is clipped to the left 60% of the room.
    /// </summary>
    static void AreaPlan(DrawingContext dc, SchemeInk ink, Pen pen, Rect r)
    {
      dc.DrawRectangle(null, pen, r);
      var left = new Rect(r.X, r.Y, r.Width * 0.6, r.Height);
      dc.PushClip(new RectangleGeometry(left));
      var fine = new Pen(pen.Brush, 0.7);
      // Starting one height left of the area lets the 45-degree lines, 3.5 apart, also cover the
      // bottom-left corner.
      for (var x = left.Left - left.Height; x < left.Right; x += 3.5)
        dc.DrawLine(fine, new Point(x, left.Bottom), new Point(x + left.Height, left.Top));
      // Pop removes the clip pushed above. Without it the clip would also cut off everything drawn
      // afterwards.
      dc.Pop();
    }
    /// <summary>
    /// A 5-high hatched floor band along the bottom, with a 5-wide hatched wall at 40% of the width
    /// standing on it.
    /// </summary>
    static void Section(DrawingContext dc, SchemeInk ink, Pen pen, Rect r)
    {
      // The role is recovered from the pen because this delegate shape carries only a pen, and
      // SchemeDraw.Hatch needs a role.
      var shading = RoleOf(ink, pen);
      SchemeDraw.Hatch(dc, ink, new Rect(r.X, r.Bottom - 5, r.Width, 5), shading, 3);
      SchemeDraw.Hatch(dc, ink, new Rect(r.X + r.Width * 0.4, r.Y, 5, r.Height - 5), shading, 3);
    }
    /// <summary>
    /// A facade inset 2 at the sides and lifted 2 above a full-width ground line.
    /// </summary>
    static void Elevation(DrawingContext dc, SchemeInk ink, Pen pen, Rect r)
    {
      var view = new Rect(r.X + 2, r.Y, r.Width - 4, r.Height - 2);
      dc.DrawRectangle(null, pen, view);
      dc.DrawLine(pen, new Point(r.Left, r.Bottom), new Point(r.Right, r.Bottom));
      var cw = view.Width / 5; var ch = view.Height / 5;
      // Windows sit at cells 1 and 3 of a 5 by 5 grid over the facade.
      for (var i = 0; i < 2; i++) for (var j = 0; j < 2; j++)
        dc.DrawRectangle(null, new Pen(pen.Brush, 0.8), new Rect(view.X + cw * (1 + j * 2), view.Y + ch * (1 + i * 2), cw, ch));
    }
    /// <summary>
    /// A callout circle near the top-left with a leader line to the bottom-right corner.
    /// </summary>
    static void Detail(DrawingContext dc, SchemeInk ink, Pen pen, Rect r)
    {
      var s = Math.Min(r.Width, r.Height) * 0.36;
      var center = new Point(r.X + s + 1, r.Y + s + 1);
      dc.DrawEllipse(null, pen, center, s, s);
      // Moving s * 0.7 along both axes puts the leader's start close to the circle's edge on its
      // diagonal.
      dc.DrawLine(pen, center + new Vector(s * 0.7, s * 0.7), new Point(r.Right, r.Bottom));
    }
    /// <summary>
    /// An isometric cube centred in r, with its size taken from the shorter side.
    /// </summary>
    static void Cube(DrawingContext dc, Pen pen, Rect r)
    {
      // k is half and q a quarter of that size. The hexagon's side vertices sit a quarter above
      // and below the centre.
      var d = Math.Min(r.Width, r.Height); var o = new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
      var k = d / 2; var q = d / 4;
      var top = new Point(o.X, o.Y - k); var west = new Point(o.X - k, o.Y - q); var east = new Point(o.X + k, o.Y - q);
      var mid = new Point(o.X, o.Y); var low = new Point(o.X - k, o.Y + q); var high = new Point(o.X + k, o.Y + q);
      var bottom = new Point(o.X, o.Y + k);
      // The figure is closed, so the edge from west back to top is drawn by the geometry itself.
      var outline = new StreamGeometry(); using (var g = outline.Open())
      { g.BeginFigure(top, false, true); g.PolyLineTo(new[] { east, high, bottom, low, west }, true, false); }
      outline.Freeze(); dc.DrawGeometry(null, pen, outline);
      // Three inner edges meet at the centre to form the visible corner.
      dc.DrawLine(pen, west, mid); dc.DrawLine(pen, east, mid); dc.DrawLine(pen, mid, bottom);
    }
    static void Drafting(DrawingContext dc, SchemeInk ink, Pen pen, Rect r)
    {
      dc.DrawLine(pen, new Point(r.Left, r.Bottom), new Point(r.Right, r.Top + r.Height * 0.3));
      dc.DrawLine(pen, new Point(r.Left, r.Top + r.Height * 0.35), new Point(r.Left + r.Width * 0.55, r.Top + r.Height * 0.35));
      dc.DrawEllipse(null, pen, new Point(r.Left + r.Width * 0.7, r.Bottom - r.Height * 0.2), r.Width * 0.18, r.Width * 0.18);
    }
    /// <summary>
    /// Three legend rows, each a 5 by 5 swatch with a line running 8 to the right of the row's left
    /// edge.
    /// </summary>
    static void Legend(DrawingContext dc, SchemeInk ink, Pen pen, Rect r)
    {
      var row = r.Height / 3;
      for (var i = 0; i < 3; i++)
      {
        var y = r.Y + row * i + row / 2;
        dc.DrawRectangle(null, pen, new Rect(r.X, y - 2.5, 5, 5));
        dc.DrawLine(new Pen(pen.Brush, 0.8), new Point(r.X + 8, y), new Point(r.Right, y));
      }
    }
    /// <summary>
    /// A schedule grid whose header line keeps the full pen while the other rows and the column use
    /// the thin pen.
    /// </summary>
    static void Table(DrawingContext dc, SchemeInk ink, Pen pen, Rect r)
    {
      dc.DrawRectangle(null, pen, r);
      var fine = new Pen(pen.Brush, 0.7) { DashStyle = pen.DashStyle };
      var h = r.Height / 4;
      for (var y = 1; y < 4; y++) dc.DrawLine(y == 1 ? pen : fine, new Point(r.Left, r.Y + h * y), new Point(r.Right, r.Y + h * y));
      dc.DrawLine(fine, new Point(r.X + r.Width * 0.4, r.Top), new Point(r.X + r.Width * 0.4, r.Bottom));
    }
    /// <summary>
    /// A frame with an open mountain polyline and a small sun of radius 2.
    /// </summary>
    static void Picture(DrawingContext dc, SchemeInk ink, Pen pen, Rect r)
    {
      dc.DrawRectangle(null, pen, r);
      var mountain = new StreamGeometry();
      using (var g = mountain.Open())
      {
        g.BeginFigure(new Point(r.Left, r.Bottom), false, false);
        g.PolyLineTo(new[] { new Point(r.X + r.Width * 0.4, r.Y + r.Height * 0.4),
                             new Point(r.X + r.Width * 0.62, r.Y + r.Height * 0.68),
                             new Point(r.X + r.Width * 0.78, r.Y + r.Height * 0.52),
                             new Point(r.Right, r.Bottom) }, true, false);
      }
      mountain.Freeze(); dc.DrawGeometry(null, pen, mountain);
      dc.DrawEllipse(null, pen, new Point(r.X + r.Width * 0.75, r.Y + r.Height * 0.25), 2, 2);
    }
    /// <summary>
    /// A cube in the left 46% next to two rounded links centred near 74% of the width.
    /// </summary>
    static void Link(DrawingContext dc, SchemeInk ink, Pen pen, Rect r)
    {
      var cube = new Rect(r.X, r.Y + 2, r.Width * 0.46, r.Height - 4);
      Cube(dc, pen, cube);
      var x = r.X + r.Width * 0.74;
      var y = r.Y + r.Height / 2;
      // The two 11-wide links overlap by 4 units, from x - 2 to x + 2, so they read as joined.
      dc.DrawRoundedRectangle(null, pen, new Rect(x - 9, y - 3.5, 11, 7), 3.5, 3.5);
      dc.DrawRoundedRectangle(null, pen, new Rect(x - 2, y - 3.5, 11, 7), 3.5, 3.5);
    }
    /// <summary>
    /// A sheet frame covering the middle 76% of the width, with a zigzag between 70% and 30% of its
    /// height.
    /// </summary>
    static void Dwg(DrawingContext dc, SchemeInk ink, Pen pen, Rect r)
    {
      var frame = new Rect(r.X + r.Width * 0.12, r.Y, r.Width * 0.76, r.Height);
      dc.DrawRectangle(null, pen, frame);
      var wave = new StreamGeometry();
      using (var g = wave.Open())
      {
        var mid = frame.Y + frame.Height * 0.7; var high = frame.Y + frame.Height * 0.3;
        g.BeginFigure(new Point(frame.X + 4, mid), false, false);
        g.PolyLineTo(new[] { new Point(frame.X + frame.Width * 0.3, high), new Point(frame.X + frame.Width * 0.5, mid),
                             new Point(frame.X + frame.Width * 0.7, high), new Point(frame.Right - 4, mid) }, true, false);
      }
      wave.Freeze(); dc.DrawGeometry(null, pen, wave);
    }
    /// <summary>
    /// A tick centred on at, drawn with the Kept role and thickness 2.
    /// </summary>
    static void Check(DrawingContext dc, SchemeInk ink, Point at)
    {
      var tick = ink.Pen(SchemeRole.Kept, 2, System.Array.Empty<double>());
      dc.DrawLine(tick, new Point(at.X - 4, at.Y), new Point(at.X - 1, at.Y + 3));
      dc.DrawLine(tick, new Point(at.X - 1, at.Y + 3), new Point(at.X + 4, at.Y - 3));
    }
    /// <summary>
    /// A padlock centred near at: a filled 8 by 6 body with an open shackle above it.
    /// </summary>
    internal static void Lock(DrawingContext dc, SchemeInk ink, Point at)
    {
      var line = ink.Pen(SchemeRole.Thin, 1.2, System.Array.Empty<double>());
      dc.DrawRectangle(ink.Of(SchemeRole.Thin), null, new Rect(at.X - 4, at.Y - 1, 8, 6));
      var loop = new StreamGeometry();
      using (var g = loop.Open())
      {
        g.BeginFigure(new Point(at.X - 2.5, at.Y - 1), false, false);
        g.LineTo(new Point(at.X - 2.5, at.Y - 3), true, false);
        // A clockwise arc of radius 2.5 between two points 5 apart forms the half-circle top of
        // the shackle.
        g.ArcTo(new Point(at.X + 2.5, at.Y - 3), new Size(2.5, 2.5), 0, false, SweepDirection.Clockwise, true, false);
        g.LineTo(new Point(at.X + 2.5, at.Y - 1), true, false);
      }
      loop.Freeze(); dc.DrawGeometry(null, line, loop);
    }

    /// <summary>
    /// Three states in priority order: removed, then closed, then kept. Removal wins, so LinkClosed
    /// is only consulted when the link stays.
    /// </summary>
    void DrawRvtLink(DrawingContext dc, SchemeInk ink)
    {
      // When removed, the faint pictogram is drawn first and the ghost box is painted over it.
      if (Removes(StringTable.StringAt13()))
      {
        Link(dc, ink, ink.Pen(SchemeRole.Hint, 1, System.Array.Empty<double>()), Inner(RvtLink, 6, 6));
        SchemeDraw.Box(dc, ink, RvtLink, SchemeMark.Ghost, false);
        return;
      }
      // A kept link with export and masks gets a dashed frame and a lock in its top-right corner,
      // 9 in from both edges.
      if (LinkClosed)
      {
        dc.DrawRectangle(null, ink.Pen(SchemeRole.Thin, 1.5, SchemeDraw.GhostDash), RvtLink);
        Link(dc, ink, ink.Pen(SchemeRole.Thin, 1, System.Array.Empty<double>()), Inner(RvtLink, 6, 6));
        Lock(dc, ink, new Point(RvtLink.Right - 9, RvtLink.Top + 9));
        return;
      }
      // When kept, the box is drawn first so the pictogram stays on top.
      SchemeDraw.Box(dc, ink, RvtLink, SchemeMark.Selected, false);
      Link(dc, ink, ink.Pen(SchemeRole.Thin, 1.2, System.Array.Empty<double>()), Inner(RvtLink, 6, 6));
    }
    /// <summary>
    /// The sheet tile switches together between a normal look and a deleted look (dashed pens,
    /// Danger frame, cross) according to the key tested below.
    /// </summary>
    void DrawSheet(DrawingContext dc, SchemeInk ink)
    {
      var all = Removes(StringTable.StringAt17());
      // The drawing area is laid out inside the frame that SchemeDraw.Sheet returns, not inside
      // the outer Sheet rect.
      var frame = SchemeDraw.Sheet(dc, ink, Sheet, all ? SchemeRole.Danger : SchemeRole.New, true);
      var pen = all ? ink.Pen(SchemeRole.Thin, 1, SchemeDraw.GhostDash) : ink.Pen(SchemeRole.Thin, 1.2, System.Array.Empty<double>());
      // The left 44% of the frame, inset 4, holds a plan. The schedule to its right starts 5 units
      // away and ends 4 units from the frame's edge.
      var drawing = new Rect(frame.X + 4, frame.Y + 4, frame.Width * 0.44, frame.Height - 8);
      dc.DrawRectangle(null, pen, drawing);
      Plan(dc, ink, all ? ink.Pen(SchemeRole.Hint, 1, System.Array.Empty<double>()) : ink.Pen(SchemeRole.Thin, 1, System.Array.Empty<double>()),
        Inner(drawing, 4, 5));
      var schedule = new Rect(drawing.Right + 5, frame.Y + 4, frame.Right - drawing.Right - 9, frame.Height * 0.46);
      Table(dc, ink, pen, schedule);
      if (all) Cross(dc, ink, Sheet);  // the struck-out sheet
    }
    void DrawEmptySheet(DrawingContext dc, SchemeInk ink)
    {
      // This key is also true when all sheets are removed, so both sheet tiles are crossed
      // together.
      var on = Removes(StringTable.StringAt18());
      SchemeDraw.Sheet(dc, ink, EmptySheet, on ? SchemeRole.Danger : SchemeRole.New, true);
      if (on) Cross(dc, ink, EmptySheet);
    }

    /// <summary>
    /// True only when RVT links are kept, geometry export is on, and LinkMasks has some
    /// non-whitespace text.
    /// </summary>
    public bool LinkClosed { get { return DeleteRvtLinks != true && GeometryExport && !string.IsNullOrWhiteSpace(LinkMasks); } }

    /// <summary>
    /// An X inset 3 from each corner, in the Danger role.
    /// </summary>
    static void Cross(DrawingContext dc, SchemeInk ink, Rect r)
    {
      var line = ink.Pen(SchemeRole.Danger, 1.5, System.Array.Empty<double>());
      dc.DrawLine(line, new Point(r.Left + 3, r.Top + 3), new Point(r.Right - 3, r.Bottom - 3));
      dc.DrawLine(line, new Point(r.Left + 3, r.Bottom - 3), new Point(r.Right - 3, r.Top + 3));
    }

    /// <summary>
    /// Tiles do not overlap, so the call order only matters within each tile's own method.
    /// </summary>
    protected override void Draw(DrawingContext dc, SchemeInk ink)
    {
      DrawRvtLink(dc, ink);

      Item(dc, ink, DwgLink, Removes(StringTable.StringAt14()), Dwg);
      Item(dc, ink, Room, Removes(StringTable.StringAt15()), UnplacedRoom);
      Item(dc, ink, Types, Removes(StringTable.StringAt16()), UnusedTypes);
      DrawSheet(dc, ink);
      DrawEmptySheet(dc, ink);
      // The export view is always drawn as a ghost box with a cube and a tick, whatever the
      // options.
      SchemeDraw.Box(dc, ink, ExportView, SchemeMark.Ghost, false);
      Cube(dc, ink.Pen(SchemeRole.Thin, 1.2, System.Array.Empty<double>()), Inner(ExportView, 7, 9));
      Check(dc, ink, new Point(ExportView.Right - 7, ExportView.Top + 7));

      // Grid positions come from Tiles, which was built from the same sequence, so the lookup has
      // a key for every row.
      foreach (var row in ViewTypes.All)
      {
        var r = Tiles[row.Key];
        Action<DrawingContext, SchemeInk, Pen, Rect> draw;
        // View types without a pictogram leave their grid cell empty.
        if (!Pictograms.TryGetValue(row.Key, out draw)) continue;
        Item(dc, ink, r, Removes(row.Key), draw);
      }
    }

    /// <summary>
    /// Shared kept/removed styling for simple tiles, with the pictogram drawn 6 units inside r.
    /// </summary>
    static void Item(DrawingContext dc, SchemeInk ink, Rect r, bool removed, Action<DrawingContext, SchemeInk, Pen, Rect> pictogram)
    {
      // The removed pictogram uses the Hint pen so Section's RoleOf can detect it and hatch in the
      // same role.
      if (removed)
      {
        pictogram(dc, ink, ink.Pen(SchemeRole.Hint, 1, System.Array.Empty<double>()), Inner(r, 6, 6));
        SchemeDraw.Box(dc, ink, r, SchemeMark.Ghost, false);
        return;
      }
      // A kept tile draws its box first, then the pictogram over it.
      SchemeDraw.Box(dc, ink, r, SchemeMark.Selected, false);
      pictogram(dc, ink, ink.Pen(SchemeRole.Thin, 1.2, System.Array.Empty<double>()), Inner(r, 6, 6));
    }

    // A rectangle stepped in from another along both axes.
    static Rect Inner(Rect r, double dx, double dy)
    { return new Rect(r.X + dx, r.Y + dy, Math.Max(0, r.Width - 2 * dx), Math.Max(0, r.Height - 2 * dy)); }

    /// <summary>
    /// The brush is compared by reference, so only the exact brush instance returned by ink.Of for
    /// Hint yields Hint. Any other brush gives Thin.
    /// </summary>
    static SchemeRole RoleOf(SchemeInk ink, Pen pen) { return ReferenceEquals(pen.Brush, ink.Of(SchemeRole.Hint)) ? SchemeRole.Hint : SchemeRole.Thin; }
  }
}
