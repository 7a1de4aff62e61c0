/*
 * Places reinforcement on linear host elements inside one transaction. For each host it may remove
 * rebar already hosted on it, reads the host's cross-section, then creates straight longitudinal
 * bars at points around the section outline and stirrup sets spaced along the axis. Build resolves
 * bar and hook types once through RebarCatalog and passes them, with one shared RebarResult, down
 * through BuildOne to MainBars and Stirrups, which call Set and Create. Each level appends its own
 * failure lines and counts to that result. A failure of one bar, set or host is recorded and the
 * loop goes on; a failed commit discards the counts and returns a single rollback message.
 */
using App.Rebar;
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using AlraDex.Core;
using AlraDex.Reinforcement.Models;

namespace AlraDex.Reinforcement.Services
{
    /// <summary>
    /// Армирование линейных элементов: продольные стержни по контуру сечения и хомуты
    /// вдоль оси. Работает на любом сечении, какое SectionAnalyzer смог снять с элемента.
    /// </summary>
    public static class LinearRebarBuilder
    {
        /// <summary>
        /// Revit stores lengths in feet, so every millimetre setting is multiplied by this before
        /// it is combined with section sizes or bar diameters; 300 mm becomes about 0.984 ft.
        /// </summary>
        private const double MmToFeet = 1.0 / 304.8;

        /// <param name="hosts">
        /// Элементы-основы. Элемент, с которого сечение не снимается, пропускается с сообщением.
        /// </param>
        public static RebarResult Build(Document doc, IList<Element> hosts, LinearRebarSettings settings)
        {
            var result = new RebarResult();
            // Missing input gives an empty result with no failure text, so the caller sees zero
            // counts rather than an error.
            if (doc == null || hosts == null || hosts.Count == 0 || settings == null) return result;

            var catalog = new RebarCatalog(doc);
            // Types are resolved once for all hosts. A missing main bar type stops the whole run
            // before any transaction is opened.
            var main = catalog.Bar(settings.MainBarTypeId, settings.MainBarType);
            if (main == null)
            {
                result.Failures.Add("Тип стержня для продольной арматуры не найден в проекте: «" + settings.MainBarType + "».");
                return result;
            }
            // When stirrups are off, stirrupType stays null, and BuildOne then uses a stirrup
            // diameter of 0 when placing the main bars.
            var stirrupType = settings.MakeStirrups ? catalog.Bar(settings.StirrupBarTypeId, settings.StirrupBarType) : null;
            if (settings.MakeStirrups && stirrupType == null)
            {
                result.Failures.Add("Тип стержня для хомутов не найден в проекте: «" + settings.StirrupBarType + "».");
                return result;
            }
            // A missing hook type only sets a note, not a failure; Create then builds the stirrups
            // with no hooks.
            var hook = catalog.Hook(settings.StirrupHookTypeId, settings.StirrupHookType);
            if (hook == null && settings.MakeStirrups && !string.IsNullOrWhiteSpace(settings.StirrupHookType))
                result.Note = "Тип отгиба «" + settings.StirrupHookType + "» не найден в проекте, хомуты без отгибов";

            // Every host goes into this one transaction, so the commit at the end keeps all hosts'
            // changes or none of them.
            using (var tx = ApiContext.Begin(doc, "AlraDex: армирование"))
            {
                foreach (var host in hosts)
                {
                    if (host == null) continue;

                    // Existing reinforcement is handled before the section is read. With the Skip
                    // policy the host is counted as skipped and left untouched. Otherwise all of
                    // its hosted rebar and area reinforcement is deleted, and if the deletion
                    // throws, the host gets no new bars.
                    var existing = ExistingRebar(doc, host);
                    if (existing.Count > 0)
                    {
                        if (settings.Existing == ConflictPolicy.Skip) { result.Skipped++; continue; }
                        try { doc.Delete(existing); result.Removed += existing.Count; }
                        catch (Exception ex)
                        {
                            result.Failures.Add(RevitErrors.Line(
                                Describe(host) + ": не убрать прежнюю арматуру, новая не строилась", ex));
                            continue;
                        }
                    }

                    string why;
                    // Analyze returns null and puts a reason in why when it cannot read a section;
                    // that reason becomes the failure text.
                    var section = SectionAnalyzer.Analyze(host, out why);
                    if (section == null) { result.Failures.Add(Describe(host) + ": " + why + "."); continue; }

                    try { BuildOne(doc, host, section, settings, main, stirrupType, hook, result); }
                    catch (Exception ex) { result.Failures.Add(RevitErrors.Line(Describe(host), ex)); }
                    // This is counted for every host that reached BuildOne, including hosts whose
                    // build threw, so Hosts is not the number of hosts that got bars.
                    result.Hosts++;
                }

                string detail;
                // On a failed commit, the counts and messages gathered so far are dropped, and a
                // fresh result carries only the rollback line.
                if (!ApiContext.Commit(tx, out detail))
                    return new RebarResult
                    {
                        Failures = { ApiContext.RolledBack("Revit отменил построение целиком, модель не изменена.", detail) }
                    };
            }
            return result;
        }

        private static void BuildOne(Document doc, Element host, Section section, LinearRebarSettings settings,
            RebarBarType main, RebarBarType stirrupType, RebarHookType hook, RebarResult result)
        {
            // cover is used in the same internal units as the bar diameters it is added to below.
            var cover = SectionAnalyzer.Cover(host, settings.CoverMm);
            var stirrupDiameter = stirrupType != null ? RebarCatalog.Diameter(stirrupType) : 0.0;
            var mainHalf = RebarCatalog.Diameter(main) / 2.0;

            // хомут лежит с наружной стороны, поверх него с защитным слоем продольный стержень
            var centerOffset = cover + stirrupDiameter + mainHalf;
            // halfWidth and halfHeight are the distances from the section centre to the main bar
            // centres. Example: a 25 mm cover, an 8 mm stirrup and a 16 mm main bar give an offset
            // of 25 + 8 + 8 = 41 mm, so a 300 mm wide section gives halfWidth 150 - 41 = 109 mm.
            var halfWidth = section.Width / 2.0 - centerOffset;
            var halfHeight = section.Height / 2.0 - centerOffset;
            // A half-size at or below zero means the bar centres would meet or cross, so neither
            // main bars nor stirrups are placed for this host.
            if (halfWidth <= 0 || halfHeight <= 0)
            {
                result.Failures.Add(Describe(host) +
                                    ": сечение меньше, чем защитный слой с двух сторон, армировать нечего.");
                return;
            }

            // Main bars run past both ends of the axis segment by this extension. With AxisStart
            // 0, Length 3 m and a 100 mm extension, they span from -0.1 m to 3.1 m along the axis,
            // in feet.
            var extension = settings.MainExtensionMm * MmToFeet;
            var from = section.AxisStart - extension;
            var to = section.AxisStart + section.Length + extension;

            // Stirrups are built after the main bars and compute their own inner outline from the
            // cover and the stirrup diameter, without using halfWidth from here.
            result.MainBars += MainBars(doc, host, section, settings, main, halfWidth, halfHeight, from, to,
                result.Failures);
            if (settings.MakeStirrups && stirrupType != null)
                result.Stirrups += Stirrups(doc, host, section, settings, stirrupType, hook, cover, result.Failures);
        }

        // Продольные стержни. По прямоугольному ставятся по углам и вдоль сторон,
        // по кругу кольцом. Каждый строится отдельным Rebar'ом, чтобы неудача одного
        // стержня не мешала остальным.
        private static int MainBars(Document doc, Element host, Section section, LinearRebarSettings settings,
            RebarBarType type, double halfWidth, double halfHeight, double from, double to, List<string> failures)
        {
            // Each side gets at least two bars, so the corner positions exist and the divisor
            // across - 1 below is never zero.
            var across = Math.Max(2, settings.BarsAlongWidth);
            var down = Math.Max(2, settings.BarsAlongHeight);

            var points = new List<XYZ>();
            if (section.IsRound)
            {
                // Round sections put across + down bars evenly on one ring, never fewer than four;
                // 2 and 2 give four bars at 0°, 90°, 180° and 270°. The ring radius is the smaller
                // half-size, so an outline that is not quite square still gives a circle inside
                // it.
                var count = Math.Max(4, across + down);
                var radius = Math.Min(halfWidth, halfHeight);
                for (var i = 0; i < count; i++)
                {
                    var a = 2 * Math.PI * i / count;
                    points.Add(new XYZ(section.CenterU + radius * Math.Cos(a),
                        section.CenterV + radius * Math.Sin(a), 0));
                }
            }
            else
            {
                // For a rectangle, across bars go along both the bottom and top edges, corners
                // included, then down - 2 intermediate bars go on each side edge, so no corner is
                // placed twice. For across 3 and down 4 that makes 6 + 4 = 10 points, with u
                // stepping evenly from -halfWidth to +halfWidth around CenterU.
                for (var i = 0; i < across; i++)
                {
                    var u = section.CenterU - halfWidth + 2 * halfWidth * i / (across - 1);
                    points.Add(new XYZ(u, section.CenterV - halfHeight, 0));
                    points.Add(new XYZ(u, section.CenterV + halfHeight, 0));
                }
                for (var i = 1; i < down - 1; i++)
                {
                    var v = section.CenterV - halfHeight + 2 * halfHeight * i / (down - 1);
                    points.Add(new XYZ(section.CenterU - halfWidth, v, 0));
                    points.Add(new XYZ(section.CenterU + halfWidth, v, 0));
                }
            }

            var built = 0;
            var failed = 0;
            string reason = null;
            foreach (var cross in points)
            {
                // Each cross-section point becomes a line parallel to the axis, running from from
                // to to and mapped through ToWorld.
                var a = section.ToWorld.OfPoint(section.Local(cross.X, cross.Y, from));
                var b = section.ToWorld.OfPoint(section.Local(cross.X, cross.Y, to));
                // A zero-length bar is skipped silently and counts as neither built nor failed.
                if (a.DistanceTo(b) < 1e-6) continue;

                // нормаль плоскости стержня: направление поперёк оси элемента
                var normal = section.ToWorld.OfVector(section.AxisIsZ ? XYZ.BasisX : XYZ.BasisY).Normalize();

                Rebar rebar;
                try
                {
                    // Each bar is a separate Rebar, so one failure does not stop the others. Only
                    // the first exception's explanation is kept for the summary line.
                    rebar = Create(doc, RebarStyle.Standard, type, null, host, normal,
                        new List<Curve> { Line.CreateBound(a, b) });
                }
                catch (Exception ex)
                {
                    failed++;
                    reason = reason ?? RevitErrors.Explain(ex);
                    continue;
                }

                // A null return counts as a failure but adds no reason.
                if (rebar == null)
                {
                    failed++;
                    continue;
                }
                // A single-bar layout is requested, but any failure here is ignored and the bar
                // still counts as built.
                try { rebar.GetShapeDrivenAccessor().SetLayoutAsSingle(); } catch { }
                built++;
            }

            // Each host gets one summary line, such as 2 failed out of 10 points, rather than one
            // line per bar.
            if (failed > 0)
                failures.Add(Describe(host) + ": не встало продольных стержней " + failed + " из " + points.Count +
                             (reason != null ? ". " + reason : "."));
            return built;
        }

        // Хомуты вдоль оси: при заданных краевых зонах у концов с учащённым шагом,
        // в середине с основным, иначе одним набором по всей длине.
        private static int Stirrups(Document doc, Element host, Section section, LinearRebarSettings settings,
            RebarBarType type, RebarHookType hook, double cover, List<string> failures)
        {
            // diameter here holds half the stirrup bar diameter, so halfWidth and halfHeight give
            // the stirrup centreline. With a 25 mm cover and an 8 mm stirrup on a 300 mm width
            // this is 150 - 25 - 4 = 121 mm, which is 12 mm outside the 109 mm main bar centre:
            // half the stirrup plus half a 16 mm main bar.
            var diameter = RebarCatalog.Diameter(type) / 2.0;
            var halfWidth = section.Width / 2.0 - cover - diameter;
            var halfHeight = section.Height / 2.0 - cover - diameter;
            if (halfWidth <= 0 || halfHeight <= 0)
            {
                failures.Add(Describe(host) + ": хомуты не построены, сечение меньше защитного слоя с двух сторон.");
                return 0;
            }

            // Spacing is held to at least 10 mm. An edge spacing or edge zone at or below zero
            // turns the edge zones off.
            var spacing = Math.Max(settings.StirrupSpacingMm, 10.0) * MmToFeet;
            var tight = settings.EdgeSpacingMm > 0 ? settings.EdgeSpacingMm * MmToFeet : 0;
            var edge = settings.EdgeZoneMm > 0 ? settings.EdgeZoneMm * MmToFeet : 0;

            // Stirrups stay one cover's distance inside both ends of the axis segment.
            var from = section.AxisStart + cover;
            var to = section.AxisStart + section.Length - cover;
            var span = to - from;
            if (span <= 0)
            {
                failures.Add(Describe(host) + ": хомуты не построены, элемент короче двух защитных слоёв.");
                return 0;
            }

            var built = 0;
            // Edge zones are used only when both values are set and the span is longer than the
            // two zones together; otherwise one uniform set covers the whole span.
            if (tight > 0 && edge > 0 && span > 2 * edge)
            {
                built += Set(doc, host, section, type, hook, halfWidth, halfHeight, from, edge, tight, failures);
                // The middle set stands strictly between the zones' outer stirrups (the first zone's last, the
                // last zone's first at to - edge), which already stand there.
                var last = from + Math.Floor(edge / tight) * tight;
                // Example with from 0, to 3000 mm, edge 500, tight 100 and spacing 200. The first
                // zone places 6 stirrups at 0 to 500, so last is 500. The middle set starts at 700
                // with a length of 1800 minus a tiny margin, giving 9 stirrups at 700 to 2300. The
                // last zone covers 2500 to 3000. The margin keeps the middle count from reaching
                // to - edge.
                built += Set(doc, host, section, type, hook, halfWidth, halfHeight, last + spacing,
                    to - edge - last - spacing - 1e-6, spacing, failures);
                built += Set(doc, host, section, type, hook, halfWidth, halfHeight, to - edge, edge, tight, failures);
            }
            else
            {
                // One set starts at from and uses the main spacing along the whole span.
                built += Set(doc, host, section, type, hook, halfWidth, halfHeight, from, span, spacing, failures);
            }
            return built;
        }

        // Набор хомутов на отрезке: один хомут по контуру сечения (прямоугольник или
        // окружность) в начале отрезка, затем раскладка числом с заданным шагом.
        private static int Set(Document doc, Element host, Section section, RebarBarType type, RebarHookType hook,
            double halfWidth, double halfHeight, double from, double length, double spacing, List<string> failures)
        {
            // A length or spacing at or below zero creates nothing.
            if (length <= 0 || spacing <= 0) return 0;

            // Both ends count as positions: a length of 1000 mm at 200 mm spacing gives 6
            // stirrups, and a length shorter than one spacing still gives 1.
            var count = (int)Math.Floor(length / spacing) + 1;
            if (count < 1) return 0;

            // This helper maps a section point, at the set's starting position along the axis,
            // into world coordinates, so every shape curve lies in that one cross-section plane.
            XYZ P(double u, double v) { return section.ToWorld.OfPoint(section.Local(u, v, from)); }

            List<Curve> curves;
            if (section.IsRound)
            {
                // A round stirrup is two half arcs, east to west through north and west to east
                // through south, which close one circle whose radius is the smaller half-size.
                var r = Math.Min(halfWidth, halfHeight);
                var e = P(section.CenterU + r, section.CenterV);
                var w = P(section.CenterU - r, section.CenterV);
                var n = P(section.CenterU, section.CenterV + r);
                var s = P(section.CenterU, section.CenterV - r);
                curves = new List<Curve> { Arc.Create(e, w, n), Arc.Create(w, e, s) };
            }
            else
            {
                // The rectangle loop runs bottom-left, bottom-right, top-right, top-left and back,
                // so the four lines form one closed chain, each starting where the previous one
                // ends.
                var left = section.CenterU - halfWidth;
                var right = section.CenterU + halfWidth;
                var bottom = section.CenterV - halfHeight;
                var top = section.CenterV + halfHeight;
                var bl = P(left, bottom);
                var br = P(right, bottom);
                var tr = P(right, top);
                var tl = P(left, top);
                curves = new List<Curve> { Line.CreateBound(bl, br), Line.CreateBound(br, tr), Line.CreateBound(tr, tl), Line.CreateBound(tl, bl) };
            }

            // The stirrup plane's normal is the axis, and the layout below steps the copies out to
            // this side.
            var normal = section.AxisDirection;

            Rebar rebar;
            try { rebar = Create(doc, RebarStyle.StirrupTie, type, hook, host, normal, curves); }
            catch (Exception ex)
            {
                failures.Add(RevitErrors.Line(
                    Describe(host) + ": набор хомутов (" + count + " шт.) не встал", ex));
                return 0;
            }
            if (rebar == null)
            {
                failures.Add(Describe(host) + ": набор хомутов (" + count + " шт.) не встал.");
                return 0;
            }
            // A single stirrup needs no layout.
            if (count == 1) return 1;

            // The arguments are the count, the spacing, bars on the normal side, and first and
            // last included, so the copies run from from along AxisDirection to from + (count - 1)
            // * spacing. If Revit refuses the layout, the one created stirrup stays and counts as
            // 1.
            try { rebar.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(count, spacing, true, true, true); }
            catch (Exception ex)
            {
                failures.Add(RevitErrors.Line(
                    Describe(host) + ": раскладка " + count + " хомутов не принята, стоит один хомут", ex));
                return 1;
            }
            return count;
        }

        private static Rebar Create(Document doc, RebarStyle style, RebarBarType type, RebarHookType hook,
            Element host, XYZ normal, IList<Curve> curves)
        {
            // один и тот же отгиб на обоих концах; без типа отгиба стержень без отгибов
            var noHook = hook != null ? hook.Id : ElementId.InvalidElementId;
            // Both ends get the same hook id, which is the invalid id when there is no hook, and
            // both use the Right orientation.
            var terminations = new BarTerminationsData(doc)
            {
                HookTypeIdAtStart = noHook,
                HookTypeIdAtEnd = noHook,
                TerminationOrientationAtStart = RebarTerminationOrientation.Right,
                TerminationOrientationAtEnd = RebarTerminationOrientation.Right
            };
            // The two true flags let Revit reuse a matching existing shape or create a new one.
            // Callers handle a thrown exception or a null result.
            return Rebar.CreateFromCurves(doc, style, type, host, normal, curves, terminations, true, true);
        }

        /// <summary>Арматура, уже висящая на элементе, её убирают перед новым расчётом.</summary>
        public static IList<ElementId> ExistingRebar(Document doc, Element host)
        {
            // Null input returns this empty list.
            var ids = new List<ElementId>();
            if (doc == null || host == null) return ids;
            try
            {
                // Collects instances in the rebar, area reinforcement and path reinforcement
                // categories, then keeps only the Rebar and AreaReinforcement objects whose host
                // id equals this host's id.
                var filter = new ElementMulticategoryFilter(new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_Rebar,
                    BuiltInCategory.OST_AreaRein,
                    BuiltInCategory.OST_PathRein
                });
                foreach (var element in new FilteredElementCollector(doc).WherePasses(filter)
                             .WhereElementIsNotElementType())
                {
                    var rebar = element as Rebar;
                    if (rebar != null) { if (rebar.GetHostId() == host.Id) ids.Add(rebar.Id); continue; }
                    var reinforcement = element as AreaReinforcement;
                    if (reinforcement != null && reinforcement.GetHostId() == host.Id) ids.Add(reinforcement.Id);
                }
            }
            catch { }
            // If collection throws partway through, the ids gathered up to that point are
            // returned.
            return ids;
        }

        public static string Describe(Element element)
        {
            // Produces text such as Category «Name» (id 123). A generic word replaces a missing
            // element or category, and a null name becomes empty.
            if (element == null) return "элемент";
            var category = element.Category != null ? element.Category.Name : "элемент";
            return category + " «" + (element.Name ?? string.Empty) + "» (id " + element.Id + ")";
        }
    }
}
