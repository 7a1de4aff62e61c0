/*
 * Builds room unfoldings either from one elevation marker or as one section per straight boundary
 * segment, and can lay the new views out on sheets. Build checks its inputs and resolves the view
 * type. It then opens a single transaction and, for each room, calls ByMarker or BySections.
 * Counts, notes and failures go into a Result shared with BySections and Place. When sheets are
 * wanted, NewSheet supplies sheets and Place arranges viewports in rows, using Field, LowestUsed
 * and Size for the geometry. ViewTypeId, Sheets and TitleBlocks are standalone lookups that return
 * an invalid id or an empty list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using ElevationKind = App.WallCutting.ViewKind;
using SheetPlacement = App.WallCutting.BoundaryMode;

namespace AlraDex.RoomFinish.Services
{
    /// <summary>
    /// Развёртки помещений. Фасадами — четыре вида от одного маркера в центре
    /// контура. Разрезами — по плоскому разрезу на каждый прямой участок контура
    /// помещения, глубиной из настроек.
    ///
    /// Дуги плоским разрезом не развернуть, поэтому такие участки пропускаются.
    /// То же — для участков короче 100 мм. Пропуски попадают в отчёт.
    /// </summary>
    public static class RoomElevationService
    {
        /// <summary>
        /// Revit measures length in feet, 304.8 mm to the foot; for example the 100 mm minimum
        /// becomes about 0.328 ft.
        /// </summary>
        private const double MmToFeet = 1.0 / 304.8;

        /// <summary>Участки контура короче этого пропускаются.</summary>
        private const double MinSegmentMm = 100;

        /// <summary>
        /// Первый тип вида семейства «Фасад» или «Разрез» — по виду развёртки.
        /// </summary>
        public static ElementId ViewTypeId(Document doc, ElevationKind kind)
        {
            // Returns the invalid id on a null document, when no type of the wanted family exists,
            // or on any exception; Build treats that sentinel as a reason to stop before opening a
            // transaction.
            if (doc == null) return ElementId.InvalidElementId;
            var family = kind == ElevationKind.Elevation ? ViewFamily.Elevation : ViewFamily.Section;
            try
            {
                var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == family);
                return type != null ? type.Id : ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }

        /// <summary>Листы модели без шаблонов, по номеру.</summary>
        public static List<ViewSheet> Sheets(Document doc)
        {
            if (doc == null) return new List<ViewSheet>();
            try
            {
                // Ordering is textual under the current culture, not numeric, so sheet number "10"
                // sorts before "2".
                return new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                    .Where(v => !v.IsTemplate).OrderBy(v => v.SheetNumber, System.StringComparer.CurrentCulture).ToList();
            }
            catch { return new List<ViewSheet>(); }
        }

        /// <summary>Типоразмеры основных надписей, по имени.</summary>
        public static List<FamilySymbol> TitleBlocks(Document doc)
        {
            if (doc == null) return new List<FamilySymbol>();
            try
            {
                return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsElementType().Cast<FamilySymbol>()
                    .OrderBy(t => t.Name, System.StringComparer.CurrentCulture).ToList();
            }
            catch { return new List<FamilySymbol>(); }
        }

        public class Result
        {
            /// <summary>
            /// Rooms counts rooms that got at least one view and Skipped those that got none; a
            /// room whose build threw lands in neither and only adds a line to Failures.
            /// </summary>
            public int Rooms { get; set; }
            public int Views { get; set; }
            public int Sheets { get; set; }
            public int Placed { get; set; }
            public int Skipped { get; set; }
            public int SkippedSegments { get; set; }
            public List<string> Failures { get; } = new List<string>();
            public List<string> Notes { get; } = new List<string>();

            public string Summary
            {
                get
                {
                    // The sheet part appears only when Sheets > 0, so when views go onto an
                    // existing sheet the Placed count is not shown. Example: Rooms 3, Views 12,
                    // Skipped 1 yields only the room, view and skipped-room parts.
                    var s = "Помещений: " + Rooms + ", развёрток: " + Views;
                    if (Sheets > 0)
                        s += ", листов: " + Sheets + ", размещено видов: " + Placed;
                    if (Skipped > 0)
                        s += ", пропущено помещений: " + Skipped;
                    if (SkippedSegments > 0)
                        s += ", участков без развёртки: " + SkippedSegments;
                    return s;
                }
            }
        }

        /// <summary>
        /// Развёртки выбранных помещений и, по настройке, их размещение на листах.
        /// plan — план, на котором ставятся маркеры фасадов. Всё — в одной транзакции.
        /// </summary>
        public static Result Build(Document doc, ViewPlan plan, IList<Room> rooms, ElevationSettings settings)
        {
            var result = new Result();
            // Missing inputs give an empty result with no failure text at all.
            if (doc == null || plan == null || rooms == null || rooms.Count == 0)
                return result;
            settings = settings ?? new ElevationSettings();

            // The type is resolved once for every room; if it is missing, a single failure is
            // reported and the model is not touched.
            var typeId = ViewTypeId(doc, settings.Kind);
            if (typeId == ElementId.InvalidElementId)
            {
                result.Failures.Add(settings.Kind == ElevationKind.Elevation
                    ? "В проекте нет типа вида «Фасад»." : "В проекте нет типа вида «Разрез».");
                return result;
            }

            // All rooms, sheets and viewports are created inside this one transaction, so a failed
            // commit undoes every room together.
            using (var t = Core.ApiContext.Begin(doc, "AlraDex: развёртки помещений"))
            {
                // In OneNew mode the shared sheet is created lazily for the first room that
                // produced views. If NewSheet returns null, shared stays null and the next room
                // tries again.
                ViewSheet shared = null;

                foreach (var room in rooms)
                {
                    List<View> made;
                    // BySections adds its own note explaining why nothing was built. Comparing
                    // note counts keeps the generic note for rooms with no such explanation, which
                    // covers every ByMarker case.
                    var before = result.Notes.Count;
                    try
                    {
                        made = settings.Kind == ElevationKind.Elevation
                            ? ByMarker(doc, plan, room, typeId, settings)
                            : BySections(doc, room, typeId, settings, result);
                    }
                    catch (Exception ex)
                    {
                        result.Failures.Add(Core.RevitErrors.Line(FinishBuilder.Describe(room), ex));
                        continue;
                    }
                    if (made.Count == 0)
                    {
                        result.Skipped++;
                        if (result.Notes.Count == before)
                            result.Notes.Add(FinishBuilder.Describe(room) + ": ни одной развёртки не построено");
                        continue;
                    }
                    result.Rooms++;
                    result.Views += made.Count;

                    // With no placement, views are only counted.
                    if (settings.Placement == SheetPlacement.None) continue;

                    ViewSheet sheet = null;
                    try
                    {
                        switch (settings.Placement)
                        {
                            case SheetPlacement.Existing:
                                // If SheetId is not a sheet, the cast yields null and the room's
                                // views stay unplaced without a failure line.
                                sheet = doc.GetElement(settings.SheetId) as ViewSheet;
                                break;
                            case SheetPlacement.OneNew:
                                if (shared == null)
                                {
                                    shared = NewSheet(doc, settings, "Развёртки помещений");
                                    if (shared != null) result.Sheets++;
                                }
                                sheet = shared;
                                break;
                            case SheetPlacement.PerRoom:
                                sheet = NewSheet(doc, settings, SheetName(room));
                                if (sheet != null) result.Sheets++;
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Failures.Add(Core.RevitErrors.Line("Лист для " + FinishBuilder.Describe(room), ex));
                    }
                    // A sheet-creation error leaves sheet null; the views already built stay in
                    // the model, just unplaced.
                    if (sheet != null)
                        result.Placed += Place(doc, sheet, made, settings, result);
                }

                string why;
                // On a failed commit the partial counts are discarded: the returned Result carries
                // only the rollback message, added through the collection initializer of the
                // get-only Failures list.
                if (!Core.ApiContext.Commit(t, out why))
                    return new Result { Failures = { Core.ApiContext.RolledBack(
                        "Revit отменил построение, модель не изменена.", why) } };
            }
            return result;
        }

        // ----- развёртка стены по внутренней грани плоским разрезом -----------

        private static List<View> BySections(Document doc, Room room, ElementId typeId,
            ElevationSettings settings, Result report)
        {
            var views = new List<View>();
            // An empty loop list means nothing can be unfolded; the note stops Build from adding
            // its generic one.
            var loops = RoomBoundary.Loops(room);
            if (loops.Count == 0)
            {
                report.Notes.Add(FinishBuilder.Describe(room) + ": контур помещения не читается");
                return views;
            }

            var level = doc.GetElement(room.LevelId) as Level;
            if (level == null)
            {
                report.Notes.Add(FinishBuilder.Describe(room) + ": у помещения нет уровня");
                return views;
            }
            // Base height is the level elevation plus the room's lower offset; if reading the
            // offset throws, the level elevation alone is used.
            var baseZ = level.Elevation;
            try
            {
                var offset = room.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET);
                if (offset != null) baseZ += offset.AsDouble();
            }
            catch { }
            var height = FinishBuilder.RoomHeight(room);

            var heightPad = settings.HeightMarginMm * MmToFeet;
            var sidePad = settings.SideMarginMm * MmToFeet;
            // Depth is clamped to at least 50 mm, so a setting of 20 mm still gives 50 mm, about
            // 0.164 ft.
            var depth = Math.Max(settings.DepthMm, 50) * MmToFeet;

            // Only the outer loop, index 0, is unfolded; inner loops such as columns inside the
            // room get no sections. The room lies left of each segment of a counter-clockwise
            // loop, right of each of a clockwise one.
            var outside = loops[0].IsCounterclockwise(XYZ.BasisZ) ? 1.0 : -1.0;

            // Per-room tallies, reported together in one note after the loop.
            var curved = 0;
            var tooShort = 0;
            var refused = 0;
            string failure = null;
            int seq = 0;

            foreach (var curve in RoomBoundary.Curves(loops[0]))
            {
                var line = curve as Line;
                // Any curve that is not a Line counts as an arc here.
                if (line == null) { curved++; continue; }

                XYZ a = line.GetEndPoint(0), b = line.GetEndPoint(1);
                var length = a.DistanceTo(b);
                // Example: an 80 mm segment is about 0.262 ft, below the 0.328 ft limit, so it is
                // counted as too short.
                if (length < MinSegmentMm * MmToFeet) { tooShort++; continue; }

                var dir = (b - a).Normalize();
                var mid = (a + b) / 2.0;
                // Две нормали к грани — в помещение и из него. Берём ту, что
                // смотрит из помещения наружу, к стене.
                var toward = new XYZ(dir.Y, -dir.X, 0).Normalize() * outside;

                // Горизонтальная ось разреза берёт у местной оси X новый X по
                // вертикальной проекции, у наблюдателя X всегда уходит вправо.
                // Чтобы развёртка читалась слева направо, как стена для
                // человека в помещении, глазом смотрим против нормали грани.
                var eye = -toward;
                var up = XYZ.BasisZ;
                // Taking up × eye makes BasisX × BasisY equal BasisZ, a right-handed frame.
                // Continuing the example, eye (0,1,0) gives xAxis (-1,0,0).
                var xAxis = up.CrossProduct(eye).Normalize();

                // Бокс разреза задан в своей системе координат: X — горизонталь
                // вида (удлинение разреза), Y — ввысь, Z — глубина. Ноль по Y и Z
                // совпадает с точкой вставки; от неё бокс и разворачивается.
                var insertion = new XYZ(mid.X, mid.Y, baseZ + height / 2.0);
                var transform = Transform.Identity;
                transform.Origin = insertion;
                transform.BasisX = xAxis;         // горизонталь вида
                transform.BasisY = up;            // вверх
                transform.BasisZ = eye;           // глубина вида, за спину наблюдателя

                // The box spans the segment length plus sidePad on each side and the room height
                // plus heightPad above and below. Example: a 3000 mm segment with 100 mm side
                // margin reaches from -1600 to +1600 mm along X.
                var box = new BoundingBoxXYZ
                {
                    Transform = transform,
                    Min = new XYZ(-length / 2.0 - sidePad, -height / 2.0 - heightPad, -depth),
                    Max = new XYZ(length / 2.0 + sidePad, height / 2.0 + heightPad, 0)
                };

                ViewSection section;
                try { section = ViewSection.CreateSection(doc, typeId, box); }
                catch (Exception ex)
                {
                    refused++;
                    // Only the first exception text is kept, so one explanation stands for every
                    // refused segment of the room.
                    if (failure == null) failure = Core.RevitErrors.Explain(ex);
                    continue;
                }
                if (section == null) { refused++; continue; }

                // seq grows only for created sections, so names run 1, 2, 3 without gaps left by
                // skipped segments.
                seq++;
                Rename(section, room, seq, settings.NamePattern);
                views.Add(section);
            }

            // Example: one arc and two short segments give skipped = 3, and the note lists both
            // causes.
            var skipped = curved + tooShort + refused;
            if (skipped > 0)
            {
                report.SkippedSegments += skipped;
                var parts = new List<string>();
                if (curved > 0) parts.Add("дуг: " + curved + " (плоским разрезом не развернуть)");
                if (tooShort > 0) parts.Add("короче " + MinSegmentMm + " мм: " + tooShort);
                if (refused > 0) parts.Add("Revit не создал разрез: " + refused + (failure != null ? " (" + failure + ")" : ""));
                report.Notes.Add(FinishBuilder.Describe(room) + ": без развёртки участков " + skipped
                    + ", из них " + string.Join(", ", parts));
            }
            return views;
        }

        // ----- по маркеру развёртки Revit --------------------------------------

        private static List<View> ByMarker(Document doc, ViewPlan plan, Room room, ElementId typeId,
            ElevationSettings settings)
        {
            var views = new List<View>();
            // Only the first loop is used. A null centre yields no views and no note, so Build
            // adds its generic line.
            var loop = RoomBoundary.Loops(room).FirstOrDefault();
            var center = Center(loop);
            if (center == null) return views;

            ElevationMarker marker;
            // The marker goes at the loop's vertex average on the given plan, at that plan's
            // scale.
            try { marker = ElevationMarker.CreateElevationMarker(doc, typeId, center, plan.Scale); }
            catch { return views; }
            if (marker == null) return views;

            // Each of the four marker positions is tried on its own, and a failed index is
            // skipped. Names use index + 1, so when index 1 fails the views are numbered 1, 3 and
            // 4.
            for (var index = 0; index < 4; index++)
            {
                ViewSection view;
                try { view = marker.CreateElevation(doc, plan.Id, index); }
                catch { continue; }
                if (view == null) continue;
                Rename(view, room, index + 1, settings.NamePattern);
                views.Add(view);
            }
            return views;
        }

        // ----- лист -------------------------------------------------------------

        private static ViewSheet NewSheet(Document doc, ElevationSettings settings, string name)
        {
            ViewSheet sheet;
            // With no title block chosen, the invalid id is passed, so the sheet is created
            // without one.
            try { sheet = ViewSheet.Create(doc, settings.TitleBlockId ?? ElementId.InvalidElementId); }
            catch { return null; }
            if (sheet == null) return null;

            // Any exception from the setter is taken as a name already in use. Tries name, name
            // (1) … name (49); if all 50 fail, the sheet keeps the name Revit gave it.
            for (var i = 0; i < 50; i++)
            {
                try { sheet.Name = i == 0 ? name : name + " (" + i + ")"; break; }
                catch { /* занято */ }
            }
            return sheet;
        }

        private static int Place(Document doc, ViewSheet sheet, IList<View> views,
            ElevationSettings settings, Result result)
        {
            // Negative gaps clamp to zero, and zero becomes 10 mm; for example SheetGapMm -5 gives
            // a 10 mm gap.
            var gap = Math.Max(settings.SheetGapMm, 0) * MmToFeet;
            if (gap <= 0) gap = 10 * MmToFeet;

            Field(doc, sheet, gap, out double left, out double right, out double top);
            var used = LowestUsed(doc, sheet);
            // The first row starts one gap below the lowest viewport already on the sheet, so
            // existing views are not overlapped.
            if (used.HasValue) top = Math.Min(top, used.Value - gap);
            var rowLeft = left;
            var y = top;
            double rowHeight = 0;
            var placed = 0;

            foreach (var view in views)
            {
                if (view == null) continue;
                try
                {
                    if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
                    {
                        result.Failures.Add("Вид «" + view.Name + "» уже размещён на другом листе.");
                        continue;
                    }
                    // The viewport is created at the origin first because its size, label
                    // included, is known only after it exists; it is moved once measured.
                    var viewport = Viewport.Create(doc, sheet.Id, view.Id, XYZ.Zero);
                    if (viewport == null) continue;

                    Size(viewport, out double width, out double height, out double dx, out double dy);

                    // A new row starts only when the current row already holds a view, so a view
                    // wider than the field still gets placed, alone on its row, rather than
                    // wrapping forever.
                    if (rowLeft > left && rowLeft + width > right)
                    {
                        rowLeft = left;
                        y -= rowHeight + gap;
                        rowHeight = 0;
                    }

                    // rowLeft and y mark the top-left of the outline including the label. Adding
                    // dx and dy turns the outline centre into the box centre that SetBoxCenter
                    // expects.
                    viewport.SetBoxCenter(new XYZ(rowLeft + width / 2.0 + dx, y - height / 2.0 + dy, 0));

                    rowLeft += width + gap;
                    if (height > rowHeight) rowHeight = height;
                    placed++;
                }
                catch (Exception ex)
                {
                    result.Failures.Add(Core.RevitErrors.Line("Размещение вида «" + view.Name + "»", ex));
                }
            }
            return placed;
        }

        /// <summary>Поле листа — по габариту основной надписи за вычетом отступа.</summary>
        private static void Field(Document doc, ViewSheet sheet, double margin,
            out double left, out double right, out double top)
        {
            // A1, горизонтально (841 × 594 мм) — на случай, если на листе нет основной надписи
            double width = 841 / 304.8, height = 594 / 304.8, x0 = 0, y0 = 0;
            try
            {
                foreach (Element e in new FilteredElementCollector(doc, sheet.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType())
                {
                    var box = e.get_BoundingBox(sheet);
                    if (box == null) continue;
                    x0 = box.Min.X; y0 = box.Min.Y;
                    width = box.Max.X - box.Min.X;
                    height = box.Max.Y - box.Min.Y;
                    break;
                }
            }
            catch { }

            // No bottom edge is computed; Place fills rows downward from top.
            left = x0 + margin;
            right = x0 + width - margin;
            top = y0 + height - margin;
        }

        /// <summary>Нижняя граница всего, что уже стоит на листе, в футах; нет — null.</summary>
        private static double? LowestUsed(Document doc, ViewSheet sheet)
        {
            double? lowest = null;
            try
            {
                foreach (var id in sheet.GetAllViewports())
                {
                    var viewport = doc.GetElement(id) as Viewport;
                    if (viewport == null) continue;
                    Size(viewport, out _, out double height, out _, out double dy);
                    // The outline centre is the box centre minus dy, and half the height below
                    // that is the lowest point, label included.
                    var low = viewport.GetBoxCenter().Y - dy - height / 2.0;
                    if (!lowest.HasValue || low < lowest.Value) lowest = low;
                }
            }
            catch { }
            return lowest;
        }

        /// <summary>
        /// Габарит области вида вместе с подписью. Центр области вида не совпадает
        /// с центром этого габарита — dx и dy дают смещение между ними.
        /// </summary>
        private static void Size(Viewport viewport, out double width, out double height,
            out double dx, out double dy)
        {
            var box = viewport.GetBoxOutline();
            double minX = box.MinimumPoint.X, minY = box.MinimumPoint.Y,
                   maxX = box.MaximumPoint.X, maxY = box.MaximumPoint.Y;
            try
            {
                var label = viewport.GetLabelOutline();
                if (label != null && !label.IsEmpty)
                {
                    minX = Math.Min(minX, label.MinimumPoint.X); minY = Math.Min(minY, label.MinimumPoint.Y);
                    maxX = Math.Max(maxX, label.MaximumPoint.X); maxY = Math.Max(maxY, label.MaximumPoint.Y);
                }
            }
            catch { }
            width = maxX - minX; height = maxY - minY;
            var center = viewport.GetBoxCenter();
            // Example: a box spanning y 0..10 with a label reaching down to -2 gives an outline of
            // -2..10 with centre 4; the box centre is 5, so dy = 1.
            dx = center.X - (minX + maxX) / 2.0;
            dy = center.Y - (minY + maxY) / 2.0;
        }

        private static void Rename(View view, Room room, int index, string pattern)
        {
            var number = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
            var name = room.get_Parameter(BuiltInParameter.ROOM_NAME);
            var template = string.IsNullOrWhiteSpace(pattern) ? "Развёртка {n}, {номер} {имя}" : pattern;
            // Missing number or name parameters become empty strings; {n} is the caller's sequence
            // or marker index.
            var text = template
                .Replace("{номер}", number != null ? number.AsString() ?? "" : "")
                .Replace("{имя}", name != null ? name.AsString() ?? "" : "")
                .Replace("{n}", index.ToString());
            // Tidy first collapses the gaps left by empty values, and Clean then replaces
            // characters from its banned list.
            text = Clean(Tidy(text));
            // A name that ends up empty is not applied, and the view keeps the name Revit gave it.
            if (string.IsNullOrWhiteSpace(text)) return;

            // Same retry scheme as NewSheet: text, text (1) … text (49), any setter exception read
            // as a name in use.
            for (var i = 0; i < 50; i++)
            {
                try { view.Name = i == 0 ? text : text + " (" + i + ")"; break; }
                catch { /* занято */ }
            }
        }

        private static string SheetName(Room room)
        {
            var number = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
            var name = room.get_Parameter(BuiltInParameter.ROOM_NAME);
            // Null parameter values concatenate as nothing; only the leading and trailing spaces
            // are trimmed by Clean.
            return Clean("Развёртки " + (number != null ? number.AsString() : null) + " "
                         + (name != null ? name.AsString() : null));
        }

        /// <summary>Пустые значения в шаблоне дают подряд идущие разделители — схлопнуть, от них же очистить края.</summary>
        private static string Tidy(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            while (text.Contains("  ")) text = text.Replace("  ", " ");
            text = text.Trim();
            return text.TrimEnd('—', '-', '·', ',', ' ').TrimStart('—', '-', '·', ',', ' ');
        }

        private static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            char[] banned = { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' };
            var sb = new System.Text.StringBuilder(text.Length);
            // Each banned character becomes a space rather than being dropped, so the words on
            // either side stay apart; the ends are trimmed afterwards.
            foreach (var c in text) sb.Append(Array.IndexOf(banned, c) >= 0 ? ' ' : c);
            return sb.ToString().Trim();
        }

        private static XYZ Center(CurveLoop loop)
        {
            if (loop == null) return null;
            var pts = new List<XYZ>();
            foreach (var curve in loop)
                if (curve != null)
                {
                    try { pts.Add(curve.GetEndPoint(0)); }
                    catch { }
                }
            // This is the average of the loop's start points, one per vertex in a closed loop, not
            // an area centroid. A rectangle 0..6 by 0..4 gives (3, 2).
            return pts.Count == 0 ? null
                : new XYZ(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
        }
    }
}
