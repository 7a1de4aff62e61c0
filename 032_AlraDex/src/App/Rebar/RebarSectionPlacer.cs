/*
 * Builds reinforcement for one rectangular section of a host element. AddSectionReinforcement
 * shrinks the section by cover, stirrup diameter and main bar radius, and stops with a problem
 * message when nothing is left. Otherwise it hands the inset half-sizes to PlaceMainBars and, when
 * stirrups are enabled, calls PlaceStirrups, adding each bar count to the shared report.
 * PlaceStirrups splits the section's usable length into spacing runs and places one stirrup run
 * per run. The remaining helpers create and tag Rebar objects, describe elements for messages and
 * map section-local points to model coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace App.Rebar
{
    /// <summary>
    /// Creates reinforcement bars in a section of a host.
    /// </summary>
    public static class RebarSectionPlacer
    {
        /// <summary>
        /// Factor that turns millimetre settings into Revit's internal feet, equal to 1 / 304.8.
        /// </summary>
        private const double MmToFeet = 0.0032808398950131233;

        private sealed class PlacementContext
        {
            public Element Host;
            public BarSection Section;
            public System.Collections.Generic.IList<ElementId> Existing;
            public int Foreign;
        }

        /// <summary>
        /// Pairs a section with the third local coordinate that ToWorldPoint passes to
        /// MakeLocalPoint along with u and v.
        /// </summary>
        private struct SectionReference
        {
            public BarSection section;
            public double from;
        }

        internal static string GetExistingRebarStatus(ICollection<ElementId> existing)
        {
            // A null collection and an empty one both take the first text.
            if (existing == null || existing.Count <= 0)
            {
                return Resources.StringTable.Text211();
            }

            return Resources.StringTable.Text212();
        }

        /// <summary>
        /// Adds the main bars and, when requested, the stirrups for one section.
        /// </summary>
        private static void AddSectionReinforcement(Document document, Element host, BarSection section, SectionRebarSettings settings, RebarBarType mainBarType, RebarBarType stirrupBarType, RebarHookType stirrupHookType, RebarRunReport report, List<string> problems)
        {
            double cover = FamilyShapeReader.GetCover(host, settings.CoverMm);
            double stirrupDiameter = stirrupBarType != null ? RebarCatalog.GetBarDiameter(stirrupBarType) : 0.0;
            double mainRadius = RebarCatalog.GetBarDiameter(mainBarType) / 2.0;
            // Main bar centres sit inside both the cover and the stirrup. For example, cover 0.1,
            // stirrup diameter 0.03 and main radius 0.04 give an inset of 0.17, so a section 0.8
            // wide leaves a half-width of 0.23.
            double inset = cover + stirrupDiameter + mainRadius;
            double halfWidth = section.Width / 2.0 - inset;
            double halfHeight = section.Height / 2.0 - inset;
            // A section too small for its cover and bars adds a problem and places no bars at all,
            // not even stirrups.
            if (halfWidth <= 0.0 || halfHeight <= 0.0)
            {
                problems.Add(Resources.StringTable.Text213());
                return;
            }

            report.MainBars += PlaceMainBars(document, host, section, settings, mainBarType, halfWidth, halfHeight, problems);
            // Stirrups need both the setting and a stirrup bar type; a null type also gave a
            // stirrup diameter of zero in the inset above.
            if (settings.MakeStirrups && stirrupBarType != null)
            {
                report.Stirrups += PlaceStirrups(document, host, section, settings, stirrupBarType, stirrupHookType, cover, problems);
            }
        }

        private static int PlaceStirrups(Document document, Element host, BarSection section, SectionRebarSettings settings, RebarBarType barType, RebarHookType hookType, double cover, List<string> problems)
        {
            double barDiameter = RebarCatalog.GetBarDiameter(barType);
            double centerlineOffset = barDiameter / 2.0;
            // Stirrup centerlines sit one bar radius inside the cover, so this outline is larger
            // than the inset used for the main bars.
            double iwidthInner = section.Width / 2.0 - cover - centerlineOffset;
            double heightInner = section.Height / 2.0 - cover - centerlineOffset;
            if (iwidthInner <= 0.0 || heightInner <= 0.0)
            {
                problems.Add(Resources.StringTable.Text215());
                return 0;
            }

            // Spacing below 10 mm is raised to 10 mm, so 5 mm is treated as 10 mm (about 0.0328
            // ft). Edge spacing and edge zone that are zero or negative become zero.
            double stirrupSpacing = Math.Max(settings.StirrupSpacingMm, 10.0) * MmToFeet;
            double edgeSpacing = settings.EdgeSpacingMm > 0.0 ? settings.EdgeSpacingMm * MmToFeet : 0.0;
            double edgeZone = settings.EdgeZoneMm > 0.0 ? settings.EdgeZoneMm * MmToFeet : 0.0;

            var sectionCornersUv = new List<KeyValuePair<double, double>>
            {
                new KeyValuePair<double, double>(section.CenterU - iwidthInner, section.CenterV - heightInner),
                new KeyValuePair<double, double>(section.CenterU + iwidthInner, section.CenterV - heightInner),
                new KeyValuePair<double, double>(section.CenterU + iwidthInner, section.CenterV + heightInner),
                new KeyValuePair<double, double>(section.CenterU - iwidthInner, section.CenterV + heightInner)
            };
            // The extent is measured at the four corners of the stirrup outline, and cover is kept
            // clear at both ends. For example, an extent of 0 to 10 with cover 0.1 gives a start
            // of 0.1 and a usable length of 9.8.
            section.GetCombinedExtent(sectionCornersUv, out var zMinimumWeight, out var zMaximumWeight);
            double startOffset = zMinimumWeight + cover;
            double zLengthForStirrups = zMaximumWeight - cover - startOffset;
            if (zLengthForStirrups <= 0.0)
            {
                problems.Add(Resources.StringTable.Text216());
                return 0;
            }

            int bars = 0;
            foreach (SpacingRun series in SpacingCalculator.BuildRuns(zLengthForStirrups, stirrupSpacing, edgeSpacing, edgeZone))
            {
                // Each run's offset is relative to the usable length, so startOffset moves it back
                // into section coordinates.
                bars += PlaceStirrupRun(document, host, section, barType, hookType, iwidthInner, heightInner, startOffset + series.Offset, series.Count, series.Spacing, problems);
            }

            return bars;
        }

        /// <summary>
        /// Creates one reinforcement object for the provided centerline curves and links it to its host.
        /// </summary>
        private static Rebar CreateLinkedRebar(Document document, RebarStyle style, RebarBarType barType, RebarHookType hookType, Element host, XYZ normal, IList<Curve> curves)
        {
            Rebar rebar = CreateRebar(document, style, barType, hookType, host, normal, curves);
            if (rebar != null)
            {
                // Only a bar that was actually created is tagged with its host's unique id.
                HostLinkStorage.SetHostUniqueId(rebar, host);
            }
            return rebar;
        }

        private static Rebar CreateRebar(Document document, RebarStyle style, RebarBarType barType, RebarHookType hookType, Element host, XYZ normal, IList<Curve> curves)
        {
            // The same hook type and a Right orientation are used at both ends. The two true flags
            // let Revit reuse a matching existing shape or create a new one.
            return Rebar.CreateFromCurves(
                document,
                style,
                barType,
                hookType,
                hookType,
                host,
                normal,
                curves,
                RebarHookOrientation.Right,
                RebarHookOrientation.Right,
                true,
                true);
        }

        /// <summary>
        /// Human readable name of an element for progress messages.
        /// </summary>
        public static string DescribeElement(Element element)
        {
            if (element == null)
            {
                return Resources.StringTable.Text222();
            }
            // A missing category falls back to the same text used for a null element.
            string category = element.Category != null ? element.Category.Name : Resources.StringTable.Text222();
            return category + Resources.StringTable.Text109() + (element.Name ?? string.Empty) + Resources.StringTable.Text223() + element.Id + Resources.StringTable.Text198();
        }

        private static XYZ ToWorldPoint(double u, double v, ref SectionReference reference)
        {
            // Passing the struct by ref avoids copying it. The point is built in the section's
            // local frame and then transformed by ToWorld.
            return reference.section.ToWorld.OfPoint(reference.section.MakeLocalPoint(u, v, reference.from));
        }
    }
}
