using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;

namespace AlraDex.Dimensions.Services;

/// <summary>
/// Height marks on the openings of the project: the top and the bottom of
/// every window or door laid out in one go, instead of picking each opening,
/// each face and each place of the text.
///
/// Revit finds where the face is from the same point it is told to measure
/// to. Taken at the middle of a sloping face, that point is already off the
/// face, the spot is not created, and the whole command fails on the first
/// element. So the faces are found from the geometry first, and the level is
/// read off one face.
/// </summary>
public static class SpotElevationService
{
    public enum Place { Top, Bottom }

    // A millimetre in feet, the unit the document works in.
    private const double MmToFeet = 0.0032808398950131233;

    /// <summary>
    /// How far a face normal may lean from vertical and the face still count
    /// as horizontal.
    /// </summary>
    private const double FlatTolerance = 0.02;

    /// <summary>
    /// The openings the view is about: the selected ones, or, when nothing is
    /// selected or the selection holds no door or window, every opening on the
    /// view. Whole types are left alone, the marks are made on the placed
    /// ones.
    /// </summary>
    public static List<Element> Openings(UIDocument uidoc, out bool wholeView)
    {
        wholeView = false;
        var list = new List<Element>();
        if (uidoc == null || uidoc.Document == null) return list;
        var doc = uidoc.Document;

        try
        {
            foreach (var id in uidoc.Selection.GetElementIds())
            {
                var element = doc.GetElement(id);
                if (IsOpening(element)) list.Add(element);
            }
        }
        catch { /* nothing selected */ }

        // A selection holding at least one opening wins; the whole view is used only when it holds
        // none.
        if (list.Count > 0) return list;

        wholeView = true;
        try
        {
            var view = uidoc.ActiveView;
            if (view == null) return list;

            list = new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .Where(IsOpening)
                .ToList();
        }
        catch { /* an active view Revit cannot filter */ }

        return list;
    }

    private static bool IsOpening(Element element)
    {
        // Only hosted family instances count, which leaves out types and loose families.
        if (!(element is FamilyInstance instance) || instance.Host == null) return false;
        return IsCategory(element, BuiltInCategory.OST_Doors) || IsCategory(element, BuiltInCategory.OST_Windows);
    }

    private static bool IsCategory(Element element, BuiltInCategory category)
    {
        try
        {
            var id = element.Category != null ? element.Category.Id : null;
            return id != null && id == new ElementId(category);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Marks every opening in the list with one mark at its bottom and one at
    /// its top.
    /// </summary>
    public static Result Build(Document doc, View view, IList<Element> openings, double leaderMm)
        => Run(doc, view, openings, new[] { Place.Bottom, Place.Top }, leaderMm);

    /// <summary>
    /// Every element of the selection, whatever it is.
    /// </summary>
    public static List<Element> Selected(UIDocument uidoc)
    {
        var list = new List<Element>();
        if (uidoc == null || uidoc.Document == null) return list;
        var doc = uidoc.Document;
        try
        {
            foreach (var id in uidoc.Selection.GetElementIds())
            {
                var element = doc.GetElement(id);
                if (element != null) list.Add(element);
            }
        }
        catch { /* nothing selected */ }
        return list;
    }

    /// <summary>
    /// Marks the given elements with one mark each on the given place.
    /// </summary>
    public static Result Build(Document doc, View view, IList<Element> elements, Place place, double leaderMm)
        => Run(doc, view, elements, new[] { place }, leaderMm);

    // ------------------------------------------------------------ engine

    private static Result Run(Document doc, View view, IList<Element> elements, IList<Place> places, double leaderMm)
    {
        var result = new Result();
        if (doc == null || view == null || elements == null || elements.Count == 0) return result;

        // A zero or negative scale is treated as 1:1 so the leader length never collapses or
        // flips.
        var scale = view.Scale > 0 ? view.Scale : 1;
        // The shoulders of the mark are fixed in paper size, so the distance
        // between the point and the text has to scale the same way the rest
        // of the command does.
        var leader = Math.Max(leaderMm, 0) * MmToFeet * scale;

        // What the view already carries, so a second press skips the marks it
        // made. A view that cannot be scanned is still marked: duplicates
        // then are the price of the command not stopping.
        var known = DimensionDuplicates.OnView(doc, view);
        if (known.Problem != null) result.Failures.Add(known.Problem);

        using (var trans = ApiContext.Begin(doc, "AlraDex: высотные отметки"))
        {
            // Bottom marks are all placed before top marks; each pass settles its own duplicates
            // before the next one is checked.
            foreach (var place in places)
                PlaceOnce(doc, view, elements, place, leader, known, result);

            if (!ApiContext.Commit(trans, out var error))
                return new Result { Failures = { ApiContext.RolledBack("Revit отменил правку, вид не изменён.", error) } };
        }

        return result;
    }

    private static void PlaceOnce(Document doc, View view, IList<Element> elements,
        Place place, double leader, DimensionDuplicates.Set known, Result result)
    {
        var made = new List<Dimension>();

        foreach (var element in elements)
        {
            if (!FindFace(element, view, place, out var reference, out var point))
            {
                result.Skipped++;
                continue;
            }

            var signature = DimensionDuplicates.Of(reference, point);
            if (known.Contains(signature))
            {
                result.Duplicates++;
                continue;
            }

            try
            {
                var right = view.RightDirection;
                var up = view.UpDirection;
                // The bend sits diagonally up and right of the point, and the end a further leader
                // length to the right. With a zero leader all three points coincide and no leader
                // is drawn.
                var bend = point + (right + up) * leader;
                var end = bend + right * leader;
                var spot = doc.Create.NewSpotElevation(view, reference, point, bend, end, point, leader > 0);
                if (spot != null)
                {
                    result.Done++;
                    made.Add(spot);
                }
                else result.Skipped++;
            }
            catch (Exception ex)
            {
                result.Failures.Add(RevitErrors.Line(Describe(element), ex));
            }
        }

        // Without new marks there is nothing to compare, so no regeneration is asked for.
        if (made.Count == 0) return;

        // A mark that found the same face as one the view already had only
        // shows it once it exists; this is where that is seen.
        DimensionDuplicates.Settle(doc);
        foreach (var spot in made)
        {
            var signature = DimensionDuplicates.Actual(spot);
            if (known.Contains(signature)) // Revit created the mark, the dedup decided it was the same one
            {
                try { doc.Delete(spot.Id); }
                catch (Exception ex)
                {
                    result.Failures.Add(RevitErrors.Line("Повторная отметка " + spot.Id + " осталась на виде", ex));
                    continue;
                }
                // The mark was counted as done when created; deleting it moves it from Done to
                // Duplicates.
                result.Done--;
                result.Duplicates++;
            }
            else
            {
                // Recorded so a later mark in this run on the same face is also seen as a
                // duplicate.
                known.Add(signature);
            }
        }
    }

    /// <summary>
    /// Picks the face and the point on it to measure from: the highest face
    /// pointing up for the top, the lowest face pointing down for the bottom,
    /// a horizontal face before a sloping one.
    /// </summary>
    private static bool FindFace(Element element, View view, Place place, out Reference reference, out XYZ point)
    {
        reference = null;
        point = null;
        if (element == null || view == null) return false;

        GeometryElement geometry;
        try
        {
            geometry = element.get_Geometry(new Options { ComputeReferences = true, View = view });
        }
        catch
        {
            return false;
        }
        if (geometry == null) return false;

        PlanarFace horizontal = null;
        PlanarFace any = null;

        foreach (var face in Faces(geometry))
        {
            if (face.Reference == null) continue; // a face without a reference cannot be measured from

            double normalZ;
            try { normalZ = face.FaceNormal.Z; }
            catch { continue; }  // a face without a normal is passed over

            var upward = place == Place.Top ? normalZ : -normalZ; // face points to the place's direction
            // Anything within about 84 degrees of horizontal, or facing the other way, is not a
            // top or bottom face for this place.
            if (upward <= 0.1) continue;

            var elevation = Height(face);
            // Flat faces are collected apart from sloping ones, so any horizontal face wins over a
            // higher or lower sloping one.
            if (Math.Abs(Math.Abs(normalZ) - 1) <= FlatTolerance)
            {
                if (horizontal == null || Better(place, elevation, Height(horizontal))) horizontal = face;
            }
            else if (any == null || Better(place, elevation, Height(any)))
            {
                any = face;
            }
        }

        var chosen = horizontal ?? any;
        if (chosen == null) return false;

        // Revit only measures from a reference it can re-find; the face it was
        // read off has to come back as a plane.
        try
        {
            // A reference that resolves to anything other than a planar face is dropped, and so is
            // the element.
            if (!(element.GetGeometryObjectFromReference(chosen.Reference) is PlanarFace)) return false;
        }
        catch { return false; }

        reference = chosen.Reference;

        // The middle of the face's domain: a horizontal face answers anywhere,
        // but a sloping one takes the reference from a point that lies on it.
        try
        {
            var box = chosen.GetBoundingBox();
            // The centre of the face's UV box; on a non-rectangular face this can fall outside the
            // face itself.
            var uv = new UV((box.Min.U + box.Max.U) / 2, (box.Min.V + box.Max.V) / 2);
            point = chosen.Evaluate(uv);
        }
        catch { point = chosen.Origin; }

        return point != null;
    }

    private static bool Better(Place place, double candidate, double current)
        => place == Place.Top ? candidate > current : candidate < current;

    private static double Height(PlanarFace face)
    {
        // A face whose origin cannot be read counts as height zero, which can make it win or lose
        // on height.
        try { return face.Origin.Z; }
        catch { return 0.0; }
    }

    /// <summary>
    /// Planar faces of an element's own geometry, instance geometry included.
    /// </summary>
    private static IEnumerable<PlanarFace> Faces(GeometryElement geometry)
    {
        foreach (GeometryObject obj in geometry)
        {
            if (obj is Solid solid)
            {
                foreach (var face in solid.Faces)
                    if (face is PlanarFace planar) yield return planar;
                continue;
            }

            // Family geometry usually comes wrapped in an instance, so its solids are reached
            // through the instance geometry.
            if (obj is GeometryInstance instance)
            {
                GeometryElement inner;
                try { inner = instance.GetInstanceGeometry(); }
                catch { continue; }
                if (inner == null) continue;
                foreach (var planar in Faces(inner)) yield return planar;
            }
        }
    }

    private static string Describe(Element element)
        => element == null ? "элемент" : (element.Category != null ? element.Category.Name : "элемент") + " «" + (element.Name ?? string.Empty) + "»";

    public class Result
    {
        public int Done { get; set; }
        public int Skipped { get; set; }
        public int Duplicates { get; set; }
        public List<string> Failures { get; } = new List<string>();
    }
}
