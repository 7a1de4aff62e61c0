/*
 * Lists the mascot props, gives each a natural size, fits that size into a layout area and draws
 * each prop with WPF drawing calls. A caller usually takes a prop from All, passes it to Fit to
 * get a rectangle scaled from Natural (or stretched when Spans allows it), and then calls Draw
 * with that rectangle and a mark. Draw hands off to one painter per prop or to SchemeDraw. Most
 * painters take their brush and pen from Paint, or one flat brush from Solid, both keyed by the
 * mark through RoleOf. The class keeps no mutable state; MirrorGlass, MirrorGlints and Mirror all
 * work in the mirror's natural 84 by 132 units.
 */
using System;
using System.Windows;
using System.Windows.Media;
namespace AlraDex.Core.Views;
public static class MascotProps
{
/// <summary>
/// Share of the mirror's height taken by the legs below the frame: 8 of the natural 132 units, so a
/// 132-high mirror gets a 124-high frame.
/// </summary>
private const double MirrorLegs = 8.0 / 132;
 /// <summary>
 /// Glass inset relative to width: 2.5 of 42, which is 5 units at the natural width of 84.
 /// </summary>
 private const double GlassInset = 2.5 / 42;
public static MascotProp[] All
{
get
{
// GetValues returns the members in the order of their underlying values, and the first one is
// dropped. Each call builds and returns a new array.
MascotProp[] all = (MascotProp[])Enum.GetValues(typeof(MascotProp));
MascotProp[] list = new MascotProp[all.Length - 1];
Array.Copy(all, 1, list, 0, list.Length);
return list;
}
}
/// <summary>
/// True for strip- or line-shaped props, which Fit may stretch across the full width of the area
/// instead of scaling them.
/// </summary>
public static bool Spans(MascotProp prop)
{
	switch (prop)
{
case MascotProp.Chain:
case MascotProp.Pipe:
case MascotProp.Tray:
case MascotProp.Tape:
case MascotProp.Axis:
case MascotProp.Dimension:
case MascotProp.Level:
 
return true;
default:
return false;
}
}
/// <summary>
/// Natural size in device-independent units. The zero size in the default case makes Fit return
/// Rect.Empty.
/// </summary>
public static Size Natural(MascotProp prop)
{
switch (prop)
{
case MascotProp.Bone: return new Size(40, 14);
case MascotProp.Chain: return new Size(60, 10);
case MascotProp.Mirror: return new Size(84, 132);
case MascotProp.Printer: return new Size(46, 38);
case MascotProp.Magnifier: return new Size(34, 34);
case MascotProp.Pipe: return new Size(60, 14);
case MascotProp.Tray: return new Size(60, 12);
case MascotProp.Roller: return new Size(30, 38);
case MascotProp.Table: return new Size(40, 30);
case MascotProp.Tape: return new Size(50, 16);
case MascotProp.Sled: return new Size(70, 20);
case MascotProp.Crate: return new Size(44, 32);
case MascotProp.Mound: return new Size(50, 18);
case MascotProp.Warning: return new Size(36, 32);
case MascotProp.Paws: return new Size(50, 24);
case MascotProp.Building: return new Size(64, 96);
case MascotProp.Funnel: return new Size(30, 34);
case MascotProp.Sheet: return new Size(42, 30);
case MascotProp.Level: return new Size(60, 30);
case MascotProp.Axis: return new Size(60, 16);
case MascotProp.Tag: return new Size(24, 16);
case MascotProp.Dimension: return new Size(60, 16);
case MascotProp.Hatch: return new Size(40, 24);
case MascotProp.Box: return new Size(36, 26);
case MascotProp.Scope: return new Size(48, 32);
default: return new Size(0, 0);
}
}
/// <summary>
/// Stretch example: a Chain (60x10) in a 200x50 area with floor set gives height min(50,10)=10 and
/// the rect (X, Bottom-10, 200, 10). Otherwise the prop scales uniformly, capped at 1.6: a Bone
/// (40x14) in 200x50 gets min(5, 3.57) capped to 1.6, so 64x22.4, with X offset (200-64)/2=68.
/// </summary>
public static Rect Fit(MascotProp prop, Rect area, bool floor, bool stretch = false)
{
Size n = Natural(prop);
if (n.Width <= 0 || area.Width <= 0 || area.Height <= 0)
{
// Returned for unknown props and for areas of zero or negative size; Draw treats an empty rect as
// "draw nothing".
return Rect.Empty;
}
if (stretch && Spans(prop))
{
double h = Math.Min(area.Height, n.Height);
return new Rect(area.X, floor ? area.Bottom - h : area.Y + (area.Height - h) / 2, area.Width, h);
}
double scale = Math.Min(1.6, Math.Min(area.Width / n.Width, area.Height / n.Height));
double w = n.Width * scale;
double height = n.Height * scale;
return new Rect(area.X + (area.Width - w) / 2, floor ? area.Bottom - height : area.Y + (area.Height - height) / 2, w, height);
}
/// <summary>
/// New and Selected share one role. Every mark not listed, including None, falls to Body.
/// </summary>
public static SchemeRole RoleOf(SchemeMark mark)
{
switch (mark)
{
case SchemeMark.New: case SchemeMark.Selected: return SchemeRole.New;
case SchemeMark.Ghost: return SchemeRole.Hint;
case SchemeMark.Removed: return SchemeRole.Danger;
case SchemeMark.Kept: return SchemeRole.Kept;
case SchemeMark.Was: return SchemeRole.Was;
case SchemeMark.Other: return SchemeRole.Other;
case SchemeMark.ClashFirst: return SchemeRole.ClashFirst;
case SchemeMark.ClashSecond: return SchemeRole.ClashSecond;
case SchemeMark.ClashOverlap: return SchemeRole.ClashOverlap;
default: return SchemeRole.Body;
}
}
/// <summary>
/// Picks the fill and pen for a mark. Ghost, Removed and Was get a null fill and a dashed pen, so
/// the shape shows as an outline only. Painters that need a solid backing use fill ?? ink.Card.
/// </summary>
private static void Paint(SchemeInk ink, SchemeMark mark, out Brush fill, out Pen pen)
{
switch (mark)
{
case SchemeMark.New: fill = ink.AccentLight; pen = ink.Pen(SchemeRole.New, 2); break;
case SchemeMark.Selected: fill = ink.Hover; pen = ink.Pen(SchemeRole.New, 1.5); break;
case SchemeMark.Ghost: fill = null; pen = ink.Pen(SchemeRole.Hint, 1, SchemeDraw.GhostDash); break;
case SchemeMark.Removed: fill = null; pen = ink.Pen(SchemeRole.Danger, 1.5, SchemeDraw.GhostDash); break;
case SchemeMark.Was: fill = null; pen = ink.Pen(SchemeRole.Was, 1.5, SchemeDraw.GhostDash); break;
case SchemeMark.Kept: fill = ink.Fill; pen = ink.Pen(SchemeRole.Kept, 2); break;
case SchemeMark.Other: fill = ink.Fill; pen = ink.Pen(SchemeRole.Other, 2); break;
case SchemeMark.ClashFirst: fill = ink.Tint(SchemeRole.ClashFirst, 0.35); pen = ink.Pen(SchemeRole.ClashFirst, 1.5); break;
case SchemeMark.ClashSecond: fill = ink.Tint(SchemeRole.ClashSecond, 0.35); pen = ink.Pen(SchemeRole.ClashSecond, 1.5); break;
case SchemeMark.ClashOverlap: fill = ink.Of(SchemeRole.ClashOverlap); pen = ink.Pen(SchemeRole.ClashOverlap, 1.5); break;
default: fill = ink.Fill; pen = ink.Outline(1.5); break;
}
}
/// <summary>
/// One flat brush for shapes drawn without an outline: Edge for an unmarked prop, otherwise the
/// mark's role colour.
/// </summary>
private static Brush Solid(SchemeInk ink, SchemeMark mark)
{
 
return mark == SchemeMark.None ? ink.Edge : ink.Of(RoleOf(mark));
}
public static void Draw(DrawingContext dc, SchemeInk ink, MascotProp prop, Rect r, SchemeMark mark, string text = null)
{
// Rects thinner than one unit in either direction are skipped, along with empty ones.
if (r.IsEmpty || r.Width < 1 || r.Height < 1)
{
return;
}
SchemeRole role = RoleOf(mark);
switch (prop)
{
// Mirror ignores the mark, and Scope ignores the role. Level, Axis and Tag show text, with Axis
// defaulting to "1" and Tag to "A".
case MascotProp.Bone: Bone(dc, ink, r, mark); break;
case MascotProp.Chain: Links(dc, ink, new Point(r.Left, r.Top + r.Height / 2), new Point(r.Right, r.Top + r.Height / 2), role == SchemeRole.None ? SchemeRole.Muted : role); break;
case MascotProp.Mirror: Mirror(dc, ink, r); break;
case MascotProp.Printer: Printer(dc, ink, r, mark); break;
case MascotProp.Magnifier: Magnifier(dc, ink, r, mark); break;
case MascotProp.Pipe: Pipe(dc, ink, r, mark); break;
case MascotProp.Tray: Tray(dc, ink, r, mark); break;
case MascotProp.Roller: Roller(dc, ink, r, mark); break;
case MascotProp.Table: Table(dc, ink, r, mark); break;
case MascotProp.Tape: Tape(dc, ink, r, mark); break;
case MascotProp.Sled: Sled(dc, ink, r, mark); break;
case MascotProp.Crate: Crate(dc, ink, r, mark); break;
case MascotProp.Mound: Mound(dc, ink, r, mark); break;
case MascotProp.Warning: Warning(dc, ink, r, mark); break;
case MascotProp.Paws: Paws(dc, ink, r, mark); break;
case MascotProp.Building: Building(dc, ink, r, mark); break;
case MascotProp.Funnel: Funnel(dc, ink, r, mark); break;
case MascotProp.Sheet: SchemeDraw.Sheet(dc, ink, r, role, true); break;
case MascotProp.Level: SchemeDraw.Level(dc, ink, r.Left, r.Right, r.Bottom - 1, text, true, role == SchemeRole.None ? SchemeRole.Muted : role); break;
// The axis line stops 14 units before the right edge, and its bubble is asked for at the End.
case MascotProp.Axis: SchemeDraw.Axis(dc, ink, new Point(r.Left, r.Top + r.Height / 2), new Point(r.Right - 14, r.Top + r.Height / 2), string.IsNullOrEmpty(text) ? "1" : text, SchemeBubble.End, role == SchemeRole.None ? SchemeRole.Muted : role); break;
case MascotProp.Tag: SchemeDraw.Tag(dc, ink, new Point(r.Left + r.Width / 2, r.Top + r.Height / 2), string.IsNullOrEmpty(text) ? "A" : text, role); break;
case MascotProp.Dimension: SchemeDraw.Dimension(dc, ink, new[] { new Point(r.Left, r.Bottom), new Point(r.Right, r.Bottom) }, -r.Height * 0.6, null, role == SchemeRole.None ? SchemeRole.Muted : role); break;
case MascotProp.Hatch: SchemeDraw.Hatch(dc, ink, r, role); break;
case MascotProp.Box: SchemeDraw.Box(dc, ink, r, mark, false); break;
case MascotProp.Scope: SchemeDraw.Reach(dc, ink, r, SchemeReach.Selection); break;
}
}
private static void Bone(DrawingContext dc, SchemeInk ink, Rect r, SchemeMark mark)
{
 
// Knob radius is 28% of the height; for the natural 14-unit height that is 3.92.
double knob = r.Height * 0.28;
 
double cy = r.Top + r.Height / 2;
 
// The shaft spans between the knob centres and is 40% of the height tall.
Geometry geometry = new RectangleGeometry(new Rect(r.Left + knob, cy - r.Height * 0.2, r.Width - 2 * knob, r.Height * 0.4));
 
foreach (double x in new[] { r.Left + knob, r.Right - knob })
{
 
// Each end gets two circles, above and below the centre line by 0.8 of the knob radius (about
// ±3.14 at height 14). They are unioned one at a time into a single outline.
foreach (double side in new[] { -1.0, 1.0 })
{
geometry = Geometry.Combine(geometry, new EllipseGeometry(new Point(x, cy + side * knob * 0.8), knob, knob), GeometryCombineMode.Union, null);
}
}
if (mark == SchemeMark.New)
{
// A new bone is a solid silhouette with no outline.
dc.DrawGeometry(ink.Of(SchemeRole.New), null, geometry);
return;
}
Paint(ink, mark, out Brush fill, out Pen pen);
dc.DrawGeometry(fill, pen, geometry);
}
internal static void Links(DrawingContext dc, SchemeInk ink, Point from, Point to, SchemeRole role)
{
Vector span = to - from;
double length = span.Length;
// Lines shorter than 10 are skipped, because each end keeps 5 units clear.
if (length < 10)
{
return;
}
span.Normalize();
 
// Example: a length of 60 gives round(50/7.5)+1 = 8 links with a step of 50/7 ≈ 7.14, so the
// centres run from 5 to 55. Any length under 13.75 gives one link and a step of 0.
int count = (int)Math.Round((length - 10) / 7.5) + 1;
 
double step = count > 1 ? (length - 10) / (count - 1) : 0;
 
// Converts radians to degrees for RotateTransform, so each oval lines up with the chain direction.
double angle = Math.Atan2(span.Y, span.X) * 180 / Math.PI;
 
Pen closed = ink.Pen(role, 1.6);
 
Pen link = ink.Pen(role, 2.4);
for (int i = 0; i < count; i++)
{
Point at = from + span * (5 + i * step);
// Even links are ovals (5 by 3) turned to the line's angle. Odd links are 8-unit bars along the
// line, so the chain alternates between the two.
if (i % 2 == 0)
{
dc.PushTransform(new RotateTransform(angle, at.X, at.Y));
dc.DrawEllipse(null, closed, at, 5, 3);
dc.Pop();
}
else
{
dc.DrawLine(link, at - span * 4, at + span * 4);
}
}
}
 
/// <summary>
/// Same arch shape as the frame, shrunk on every side by the inset (5 units at width 84). Public,
/// so callers can reuse the glass region.
/// </summary>
public static Geometry MirrorGlass(Rect r)
{
Rect frame = MirrorFrame(r);
double inset = r.Width * GlassInset;
return Arch(frame.Left + inset, frame.Right - inset, frame.Top + inset, frame.Bottom - inset);
}
 
/// <summary>
/// The frame is the top 124/132 of the rect; the legs sit in the strip below it.
/// </summary>
private static Rect MirrorFrame(Rect r)
{
return new Rect(r.X, r.Y, r.Width, r.Height * (1 - MirrorLegs));
}
private static void Mirror(DrawingContext dc, SchemeInk ink, Rect r)
{
Rect frame = MirrorFrame(r);
// The glass is filled before the frame outline is drawn, so the outline covers the glass edge.
dc.DrawGeometry(ink.AccentLight, null, MirrorGlass(r));
// The stroke scales as 2.5 per 84 units of width and never goes below 1.5.
Pen pen = ink.Outline(Math.Max(1.5, r.Width * 2.5 / 84));
dc.DrawGeometry(null, pen, Arch(frame.Left, frame.Right, frame.Top, frame.Bottom));
// At width 84 a leg starts 12 units in at the frame bottom and ends 4 units in at the rect bottom,
// so the legs splay outward.
double leg = r.Width / 7;
dc.DrawLine(pen, new Point(frame.Left + leg, frame.Bottom), new Point(frame.Left + leg / 3, r.Bottom));
dc.DrawLine(pen, new Point(frame.Right - leg, frame.Bottom), new Point(frame.Right - leg / 3, r.Bottom));
}
/// <summary>
/// Not called by Draw, so a caller adds the glints on top of a drawn mirror when it wants them.
/// </summary>
public static void MirrorGlints(DrawingContext dc, SchemeInk ink, Rect r)
{
Pen glint = ink.Pen(SchemeRole.New, 1.5);
 
 
 
// Coordinates below are in natural mirror units (width 84), so the two parallel strokes land in
// the upper right of the glass at any scale.
double unit = r.Width / 84;
 
double left = r.X + 48 * unit;
 
double top = r.Y + 12 * unit;
dc.DrawLine(glint, new Point(left, top + 8 * unit), new Point(left + 9 * unit, top));
dc.DrawLine(glint, new Point(left + 6 * unit, top + 14 * unit), new Point(left + 17 * unit, top + 5 * unit));
}
private static void Printer(DrawingContext dc, SchemeInk ink, Rect r, SchemeMark mark)
{
Paint(ink, mark, out Brush fill, out Pen pen);
 
Pen neutral = ink.Pen(SchemeRole.Hint, 1);
// The paper sheet runs down to 40% of the height, and the body starts at 30%, so the body drawn
// next hides the bottom of the sheet.
dc.DrawRectangle(ink.Card, neutral, new Rect(r.X + r.Width * 0.22, r.Y, r.Width * 0.56, r.Height * 0.4));
 
Rect body = new Rect(r.X, r.Y + r.Height * 0.3, r.Width, r.Height * 0.5);
dc.DrawRoundedRectangle(fill ?? ink.Card, pen, body, 3, 3);
 
// The output slot sits 30% of the body height above its bottom. The output sheet is drawn from
// that line down to the rect bottom.
dc.DrawLine(pen, new Point(r.X + r.Width * 0.18, body.Bottom - body.Height * 0.3), new Point(r.Right - r.Width * 0.18, body.Bottom - body.Height * 0.3));
dc.DrawRectangle(ink.Card, neutral, new Rect(r.X + r.Width * 0.24, body.Bottom - body.Height * 0.3, r.Width * 0.52, r.Bottom - body.Bottom + body.Height * 0.3));
// The indicator dot always uses the New colour, whatever the mark.
dc.DrawEllipse(ink.Of(SchemeRole.New), null, new Point(r.Right - r.Width * 0.12, body.Top + body.Height * 0.28), 1.8, 1.8);
}
private static void Magnifier(DrawingContext dc, SchemeInk ink, Rect r, SchemeMark mark)
{
SchemeRole role = RoleOf(mark);
 
// Uses the smaller side, so the glass stays square inside a rect of any shape.
double diameter = Math.Min(r.Width, r.Height);
 
double lens = diameter * 0.32;
 
Point centre = new Point(r.X + diameter * 0.4, r.Y + diameter * 0.4);
 
Pen handle = new Pen(Solid(ink, mark), Math.Max(3, diameter * 0.12)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
handle.Freeze();
 
// Offsetting the centre by lens/√2 on both axes starts the handle on the rim at 45°. The handle is
// drawn before the lens, so the lens covers its start.
double diagonal = lens / Math.Sqrt(2);
dc.DrawLine(handle, new Point(centre.X + diagonal, centre.Y + diagonal), new Point(r.X + diameter * 0.92, r.Y + diameter * 0.92));
dc.DrawEllipse(mark == SchemeMark.New ? ink.AccentLight : ink.Card, ink.Pen(role == SchemeRole.None ? SchemeRole.Muted : role, 2.5), centre, lens, lens);
 
StreamGeometry glint = new StreamGeometry();
using (StreamGeometryContext context = glint.Open())
{
// A quarter arc at 0.55 of the lens radius runs clockwise from the left to the top. It is open and
// drawn with a pen only.
context.BeginFigure(new Point(centre.X - lens * 0.55, centre.Y), false, false);
context.ArcTo(new Point(centre.X, centre.Y - lens * 0.55), new Size(lens * 0.55, lens * 0.55), 0, false, SweepDirection.Clockwise, true, false);
}
glint.Freeze();
dc.DrawGeometry(null, ink.Pen(role == SchemeRole.None ? SchemeRole.Muted : role, 1.2), glint);
}
private static void Pipe(DrawingContext dc, SchemeInk ink, Rect r, SchemeMark mark)
{
Paint(ink, mark, out Brush fill, out Pen pen);
 
// The tube takes the middle 60% of the height. The flanges drawn after it cover the full height at
// 18% and 82% of the width.
Rect wall = new Rect(r.X, r.Y + r.Height * 0.2, r.Width, r.Height * 0.6);
dc.DrawRectangle(fill, pen, wall);
 
double flange = Math.Max(3, r.Height * 0.3);
foreach (double at in new[] { 0.18, 0.82 })
{
dc.DrawRectangle(fill, pen, new Rect(r.X + r.Width * at - flange / 2, r.Y, flange, r.Height));
}
}
private static void Tray(DrawingContext dc, SchemeInk ink, Rect r, SchemeMark mark)
{
Paint(ink, mark, out Brush fill, out Pen pen);
dc.DrawRectangle(fill, pen, r);
 
Pen inner = ink.Pen(RoleOf(mark) == SchemeRole.None ? SchemeRole.Muted : RoleOf(mark), 1);
 
double band = r.Height * 0.35;
// Slots are 5 wide on a 9-unit pitch, starting 5 in and keeping 3 clear of the right edge. A width
// of 60 gives six slots, at offsets 5 through 50.
for (double x = r.X + 5; x + 5 < r.Right - 3; x += 9)
{
dc.DrawRectangle(null, inner, new Rect(x, r.Y + (r.Height - band) / 2, 5, band));
}
}
private static void Roller(DrawingContext dc, SchemeInk ink, Rect r, SchemeMark mark)
{
Paint(ink, mark, out Brush fill, out Pen pen);
 
// The head is the top 32% of the height. It is drawn last, so it covers the arm's start, which
// begins 2 units inside it.
Rect end = new Rect(r.X, r.Y, r.Width, r.Height * 0.32);
 
Pen arm = ink.Outline(1.8);
 
double cheek = r.Right - r.Width * 0.08;
 
double neckTop = r.Y + r.Height * 0.46;
 
double axisX = r.X + r.Width / 2;
 
StreamGeometry geometry = new StreamGeometry();
using (StreamGeometryContext context = geometry.Open())
{
context.BeginFigure(new Point(cheek, end.Bottom - 2), false, false);
context.LineTo(new Point(cheek, neckTop), true, true);
context.LineTo(new Point(axisX, neckTop), true, true);
// The arm goes down the right side to 46% of the height, across to the centre, then down to 62%,
// just inside the handle block that starts at 60%.
context.LineTo(new Point(axisX, r.Y + r.Height * 0.62), true, true);
}
geometry.Freeze();
dc.DrawGeometry(null, arm, geometry);
 
dc.DrawRoundedRectangle(ink.Edge, null, new Rect(axisX - r.Width * 0.1, r.Y + r.Height * 0.6, r.Width * 0.2, r.Height * 0.4), 2, 2);
// A new roller gets a solid head in the New colour rather than Paint's lighter fill.
dc.DrawRoundedRectangle(mark == SchemeMark.New ? ink.Of(SchemeRole.New) : fill ?? ink.Card, pen, end, 3, 3);
}
private static void Table(DrawingContext dc, SchemeInk ink, Rect r, SchemeMark mark)
{
Paint(ink, mark, out Brush fill, out Pen pen);
SchemeRole role = RoleOf(mark);
// The card background goes first, then the header row (the top quarter), the grid, and finally the
// outline, so the border stays on top.
dc.DrawRectangle(ink.Card, null, r);
 
Rect top = new Rect(r.X, r.Y, r.Width, r.Height / 4);
dc.DrawRectangle(mark == SchemeMark.New ? ink.AccentLight : fill ?? ink.Card, null, top);
 
Pen grid = ink.Pen(role == SchemeRole.None ? SchemeRole.Muted : role, 1);
// Three horizontal and two vertical lines split the table into 4 rows by 3 columns.
for (int i = 1; i < 4; i++)
{
dc.DrawLine(grid, new Point(r.X, r.Y + r.Height * i / 4), new Point(r.Right, r.Y + r.Height * i / 4));
}
for (int i = 1; i < 3; i++)
{
dc.DrawLine(grid, new Point(r.X + r.Width * i / 3, r.Y), new Point(r.X + r.Width * i / 3, r.Bottom));
}
dc.DrawRectangle(null, pen, r);
}
private static void Tape(DrawingContext dc, SchemeInk ink, Rect r, SchemeMark mark)
{
Paint(ink, mark, out Brush fill, out Pen pen);
SchemeRole role = RoleOf(mark) == SchemeRole.None ? SchemeRole.Muted : RoleOf(mark);
 
// The reel is a square as tall as the rect, but never wider than half of it, so the strip keeps at
// least half the width.
double reel = Math.Min(r.Height, r.Width / 2);
 
Rect hub = new Rect(r.Right - reel, r.Bottom - reel, reel, reel);
 
// The strip reaches 2 units into the reel's box, and the reel drawn afterwards hides the join.
Rect tapeStrip = new Rect(r.X, r.Bottom - reel * 0.42, hub.X - r.X + 2, reel * 0.3);
dc.DrawRectangle(ink.Card, ink.Pen(role, 1), tapeStrip);
 
Pen tick = ink.Pen(role, 1);
// Ticks start 4 in and repeat every 5 units. The index (x - X)/5 runs 0, 1, 2…, so ticks alternate
// long (70%) and short (45%), starting long.
for (double x = tapeStrip.X + 4; x < tapeStrip.Right - 3; x += 5)
{
dc.DrawLine(tick, new Point(x, tapeStrip.Top), new Point(x, tapeStrip.Top + tapeStrip.Height * (((int)((x - tapeStrip.X) / 5) % 2 == 0) ? 0.7 : 0.45)));
}
 
// End stop across the strip at its left end.
dc.DrawLine(ink.Pen(role, 1.5), new Point(r.X, tapeStrip.Top - 2), new Point(r.X, tapeStrip.Bottom + 1));
 
dc.DrawRoundedRectangle(fill ?? ink.Card, pen, hub, reel * 0.2, reel * 0.2);
dc.DrawEllipse(null, ink.Pen(role, 1), new Point(hub.X + reel / 2, hub.Y + reel / 2), reel * 0.24, reel * 0.24);
}
private static void Sled(DrawingContext dc, SchemeInk ink, Rect r, SchemeMark mark)
{
Paint(ink, mark, out Brush fill, out Pen pen);
 
// The deck is 84% of the width and the top 32% of the height. It is drawn last so it covers the
// tops of the posts.
Rect deck = new Rect(r.X, r.Y, r.Width * 0.84, r.Height * 0.32);
 
double runner = r.Bottom - 1;
Pen runnerPen = RoleOf(mark) == SchemeRole.None ? ink.Outline(1.5) : pen;
foreach (double x in new[] { 0.18, 0.66 })
{
dc.DrawLine(runnerPen, new Point(r.X + r.Width * x, deck.Bottom), new Point(r.X + r.Width * x, runner));
}
 
StreamGeometry runnerGeometry = new StreamGeometry();
using (StreamGeometryContext context = runnerGeometry.Open())
{
context.BeginFigure(new Point(r.X, runner), false, false);
// The runner runs flat along the bottom, then a quadratic curve bends it up to 20% of the height
// near the right edge.
context.LineTo(new Point(r.Right - r.Height * 0.6, runner), true, true);
context.QuadraticBezierTo(new Point(r.Right, runner), new Point(r.Right - r.Height * 0.1, r.Y + r.Height * 0.2), true, true);
}
runnerGeometry.Freeze();
// Reuses the outline's brush for a thicker, round-capped runner.
Pen glide = new Pen(pen.Brush, 2.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
glide.Freeze();
dc.DrawGeometry(null, glide, runnerGeometry);
 
dc.DrawRectangle(fill, pen, deck);
}
private static void Crate(DrawingContext dc, SchemeInk ink, Rect r, SchemeMark mark)
{
Paint(ink, mark, out Brush fill, out Pen pen);
dc.DrawRectangle(fill, pen, r);
Pen plank = ink.Pen(RoleOf(mark) == SchemeRole.None ? SchemeRole.Muted : RoleOf(mark), 1);
for (int i = 1; i < 4; i++)
{
// Plank seams at each quarter of the width start 4 below the top, under the lid band.
dc.DrawLine(plank, new Point(r.X + r.Width * i / 4, r.Y + 4), new Point(r.X + r.Width * i / 4, r.Bottom));
}
// The lid overhangs 2 units on each side and is drawn last, over the seams.
dc.DrawRectangle(fill, pen, new Rect(r.X - 2, r.Y, r.Width + 4, Math.Max(3, r.Height * 0.14)));
}
private static void Mound(DrawingContext dc, SchemeInk ink, Rect r, SchemeMark mark)
{
Paint(ink, mark, out Brush fill, out Pen pen);
StreamGeometry geometry = new StreamGeometry();
using (StreamGeometryContext context = geometry.Open())
{
context.BeginFigure(new Point(r.Left, r.Bottom), true, true);
// Both control points sit 20% of the height above the top. The curve's peak is at 0.25·bottom +
// 0.75·control, so it lands 10% of the height below the top.
context.BezierTo(new Point(r.Left + r.Width * 0.2, r.Top - r.Height * 0.2), new Point(r.Right - r.Width * 0.2, r.Top - r.Height * 0.2), new Point(r.Right, r.Bottom), true, true);
}
geometry.Freeze();
dc.DrawGeometry(fill, pen, geometry);
Brush dots = Solid(ink, mark);
dc.DrawEllipse(dots, null, new Point(r.X + r.Width * 0.35, r.Y + r.Height * 0.45), 1.8, 1.8);
dc.DrawEllipse(dots, null, new Point(r.X + r.Width * 0.58, r.Y + r.Height * 0.32), 1.6, 1.6);
dc.DrawEllipse(dots, null, new Point(r.X + r.Width * 0.7, r.Y + r.Height * 0.62), 1.8, 1.8);
}
private static void Warning(DrawingContext dc, SchemeInk ink, Rect r, SchemeMark mark)
{
 
// An unmarked warning uses the Was role instead of Body.
SchemeRole role = mark == SchemeMark.None ? SchemeRole.Was : RoleOf(mark);
StreamGeometry geometry = new StreamGeometry();
using (StreamGeometryContext context = geometry.Open())
{
context.BeginFigure(new Point(r.X + r.Width / 2, r.Y + 1), true, true);
context.LineTo(new Point(r.Right - 1, r.Bottom - 1), true, true);
context.LineTo(new Point(r.X + 1, r.Bottom - 1), true, true);
}
geometry.Freeze();
// Cloning gives this method its own pen, so the round join does not change the pen returned by
// ink.
Pen pen = ink.Pen(role, 2.5).Clone();
pen.LineJoin = PenLineJoin.Round;
pen.Freeze();
dc.DrawGeometry(ink.Card, pen, geometry);
Brush mark2 = ink.Of(role);
 
double cx = r.X + r.Width / 2;
double barWidth = Math.Max(2.4, r.Width * 0.09);
// The bar runs from 34% to 68% of the height and the dot sits at 80%. Both are at least 2.4 wide.
dc.DrawRoundedRectangle(mark2, null, new Rect(cx - barWidth / 2, r.Y + r.Height * 0.34, barWidth, r.Height * 0.34), barWidth / 2, barWidth / 2);
dc.DrawEllipse(mark2, null, new Point(cx, r.Y + r.Height * 0.8), barWidth * 0.6, barWidth * 0.6);
}
private static void Paws(DrawingContext dc, SchemeInk ink, Rect r, SchemeMark mark)
{
Brush fill = Solid(ink, mark);
double toe = r.Height * 0.42;
for (int i = 0; i < 3; i++)
{
 
// Prints are spaced evenly across the width. The middle print (i = 1) is raised by height minus
// 1.2 toe, so the three zig-zag.
Point pad = new Point(r.X + toe * 0.6 + (r.Width - toe * 1.2) * i / 2, r.Bottom - toe * 0.6 - i % 2 * (r.Height - toe * 1.2));
dc.DrawEllipse(fill, null, new Point(pad.X, pad.Y + toe * 0.18), toe * 0.3, toe * 0.24);
// Four toes: the outer pair sits 0.14 toe above the pad and the inner pair 0.26 toe above, so the
// inner toes are higher.
foreach (double spread in new[] { -0.36, -0.12, 0.12, 0.36 })
{
dc.DrawEllipse(fill, null, new Point(pad.X + spread * toe, pad.Y - toe * (Math.Abs(spread) > 0.2 ? 0.14 : 0.26)), toe * 0.1, toe * 0.13);
}
}
}
 
public static void Building(DrawingContext dc, SchemeInk ink, Rect r, SchemeMark mark)
{
SchemeDraw.Box(dc, ink, r, mark, false);
 
SchemeRole role = RoleOf(mark) == SchemeRole.None ? SchemeRole.Muted : RoleOf(mark);
 
Pen floor = ink.Pen(role, 1);
 
// Scales the natural 64-wide layout: 24-unit storeys, 8x10 windows on an 18-unit pitch starting 10
// in, each window 7 below its storey top.
double unit = r.Width / 64;
 
double story = 24 * unit;
for (double y = r.Top; y < r.Bottom - 1; y += story)
{
if (y > r.Top)
{
dc.DrawLine(floor, new Point(r.Left, y), new Point(r.Right, y));
}
// A storey whose window would pass the bottom gets no windows. At the natural 64x96 the storeys
// start at 0, 24, 48 and 72 (72+17=89 < 96), so there are four rows of three windows.
if (y + 17 * unit > r.Bottom)
{
break;
}
for (double x = r.Left + 10 * unit; x < r.Right - 8 * unit; x += 18 * unit)
{
dc.DrawRectangle(null, floor, new Rect(x, y + 7 * unit, 8 * unit, 10 * unit));
}
}
 
// The roof line is 2 thick and overhangs 4 units on each side.
dc.DrawLine(ink.Pen(role, 2), new Point(r.Left - 4 * unit, r.Top), new Point(r.Right + 4 * unit, r.Top));
}
private static void Funnel(DrawingContext dc, SchemeInk ink, Rect r, SchemeMark mark)
{
Paint(ink, mark, out Brush fill, out Pen pen);
 
double middle = r.X + r.Width / 2;
 
// Half-width of the spout. The cone narrows from the full width at the top to this width at 60% of
// the height.
double neck = r.Width * 0.12;
 
double neckTop = r.Y + r.Height * 0.6;
StreamGeometry geometry = new StreamGeometry();
using (StreamGeometryContext context = geometry.Open())
{
context.BeginFigure(new Point(r.X, r.Y + 2), true, true);
context.LineTo(new Point(r.Right, r.Y + 2), true, true);
context.LineTo(new Point(middle + neck, neckTop), true, true);
context.LineTo(new Point(middle + neck, r.Bottom), true, true);
context.LineTo(new Point(middle - neck, r.Bottom), true, true);
context.LineTo(new Point(middle - neck, neckTop), true, true);
}
geometry.Freeze();
dc.DrawGeometry(fill, pen, geometry);
 
Pen rib = ink.Pen(RoleOf(mark) == SchemeRole.None ? SchemeRole.Muted : RoleOf(mark), 1);
foreach (double at in new[] { 0.35, 0.65 })
{
 
// Ribs at 35% and 65% of the cone's depth. Their half-width moves linearly from w/2 to the neck
// width, less 3 units at each end.
double ribTop = r.Y + 2 + (neckTop - r.Y - 2) * at;
 
double ribWidth = r.Width / 2 + (neck - r.Width / 2) * at;
dc.DrawLine(rib, new Point(middle - ribWidth + 3, ribTop), new Point(middle + ribWidth - 3, ribTop));
}
}
/// <summary>
/// Straight sides rise from the bottom to top+radius and are capped by a half circle as wide as the
/// shape. The figure is closed and the geometry is frozen before it is returned.
/// </summary>
internal static Geometry Arch(double left, double right, double top, double bottom)
{
 
double radius = (right - left) / 2;
PathFigure figure = new PathFigure { StartPoint = new Point(left, bottom), IsClosed = true };
figure.Segments.Add(new LineSegment(new Point(left, top + radius), true));
figure.Segments.Add(new ArcSegment(new Point(right, top + radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true));
figure.Segments.Add(new LineSegment(new Point(right, bottom), true));
PathGeometry path = new PathGeometry(new[] { figure });
path.Freeze();
return path;
}
}
