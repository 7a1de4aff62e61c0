/*
 * Lists a Revit document's filled region types with the fill pattern grids behind each one, reads
 * the rooms in the current selection, and draws a filled region along each room's finish boundary
 * on a floor plan. ByRooms first resolves the region type: the given id, then a type with the same
 * name, then the first type found. It then gathers the outlines of regions of that type already
 * owned by the plan. Each room is checked against the plan's level and turned into closed loops at
 * the view's height. Its tessellated outline is compared with the gathered ones through
 * LoopComparer before a region is made, with every creation inside one transaction. Outlines made
 * during the run join the gathered list, so a room passed twice gets one region.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Watch;
using Colorizing;
using Strings;

namespace AlraDex.Graphics.Services;

public static class HatchService
{
    /// <summary>
    /// Outcome counts and messages of ByRooms. Created is reset to zero when the transaction fails
    /// to commit, while the other counts keep their values.
    /// </summary>
    public class ImportSummary
    {
        public int Created
        {
            get;
            set;
        }

        public int Skipped
        {
            get;
            set;
        }

        public string? Note
        {
            get;
            set;
        }

        /// <summary>
        /// Rooms whose outline matched a region of the same type already on the plan, or one made
        /// earlier in the same run.
        /// </summary>
        public int Already
        {
            get;
            set;
        }

        public int OtherLevel
        {
            get;
            set;
        }

        public List<string> Failures
        {
            get;
        } = new List<string>();


        /// <summary>
        /// Name of the plan's associated level, used in the note about rooms from other levels.
        /// </summary>
        public string? ViewLevel
        {
            get;
            set;
        }

        /// <summary>
        /// Set only when the view is not a plan or no region type could be resolved; the same text
        /// is also added to Failures.
        /// </summary>
        public string? Error
        {
            get;
            set;
        }
    }

    /// <summary>
    /// A filled region type's id and name, with a look built from its foreground and background
    /// fill patterns.
    /// </summary>
    public class HatchType
    {
        public ElementId? Id
        {
            get;
            set;
        }

        public string? Name
        {
            get;
            set;
        }

        public HatchLook Look { get; set; } = HatchLook.Default;
    }

    /// <summary>
    /// Returns types sorted by name in the current culture, skipping empty names. On a repeated
    /// name, only the first in sort order is kept. A null document gives an empty list, and an
    /// exception stops the scan, returning the types gathered so far.
    /// </summary>
    public static List<HatchType> Types(Document document)
    {
        List<HatchType> list = new List<HatchType>();
        if (document == null)
        {
            return list;
        }

        try
        {
            // Ordinal comparison, so names differing only in case are both kept.
            HashSet<string> hashSet = new HashSet<string>(StringComparer.Ordinal);
            foreach (FilledRegionType item in new FilteredElementCollector(document).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>()
                .OrderBy((FilledRegionType type) => type.Name, StringComparer.CurrentCulture))
            {
                string? name = item.Name;
                if (!string.IsNullOrEmpty(name) && hashSet.Add(name))
                {
                    list.Add(new HatchType
                    {
                        Id = item.Id,
                        Name = name,
                        Look = HatchLook.Of(GetHatchStyle(document, item))
                    });
                }
            }
        }
        catch
        {
        }

        return list;
    }

    /// <summary>
    /// Reads the foreground layer, then the background layer; a failure reading either yields
    /// HatchStyle.Default for the whole type.
    /// </summary>
    private static HatchStyle GetHatchStyle(Document document, FilledRegionType type)
    {
        try
        {
            return new HatchStyle(GetHatchLayer(document, type.ForegroundPatternId), GetHatchLayer(document, type.BackgroundPatternId));
        }
        catch
        {
            return HatchStyle.Default;
        }
    }

    /// <summary>
    /// A missing or invalid id, an element that is not a fill pattern, or a null pattern gives
    /// HatchLayer.None. A solid fill gives a solid layer with no grids. Any other pattern becomes
    /// one HatchPattern per grid, holding its angle, origin, offset, shift and dash segments.
    /// </summary>
    private static HatchLayer GetHatchLayer(Document document, ElementId patternId)
    {
        if (patternId == null || patternId == ElementId.InvalidElementId)
        {
            return HatchLayer.None;
        }

        if (!(document.GetElement(patternId) is FillPatternElement fillPatternElement))
        {
            return HatchLayer.None;
        }

        FillPattern? fillPattern = fillPatternElement.GetFillPattern();
        if (fillPattern == null)
        {
            return HatchLayer.None;
        }

        if (fillPattern.IsSolidFill)
        {
            return new HatchLayer(true, null);
        }

        List<Colorizing.HatchPattern> list = new List<Colorizing.HatchPattern>();
        foreach (FillGrid item in fillPattern.GetFillGrids() ?? new List<FillGrid>())
        {
            if (item != null)
            {
                UV origin = item.Origin;
                // A missing origin is treated as (0, 0).
                list.Add(new Colorizing.HatchPattern(item.Angle, origin?.U ?? 0.0, origin?.V ?? 0.0, item.Offset, item.Shift, item.GetSegments()));
            }
        }

        return new HatchLayer(false, list);
    }

    /// <summary>
    /// Resolution order: the preferred id if it still resolves to a valid FilledRegionType, then
    /// the first type whose name equals preferredName ignoring case, then the first type in
    /// collector order. Only that last case sets fallbackName, so the caller can report the
    /// substitution. No types, or any exception, gives InvalidElementId.
    /// </summary>
    private static ElementId ResolveFilledRegionType(Document document, ElementId preferredId, string preferredName, out string? fallbackName)
    {
        fallbackName = null;
        try
        {
            if (preferredId != null && preferredId != ElementId.InvalidElementId && document.GetElement(preferredId) is FilledRegionType filledRegionType && filledRegionType.IsValidObject)
            {
                return filledRegionType.Id;
            }

            List<FilledRegionType> source = new FilteredElementCollector(document).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
            FilledRegionType namedType = source.FirstOrDefault((FilledRegionType type) => string.Equals(type.Name, preferredName, StringComparison.CurrentCultureIgnoreCase));
            if (namedType != null)
            {
                return namedType.Id;
            }

            if (source.Count == 0)
            {
                return ElementId.InvalidElementId;
            }

            fallbackName = source[0].Name;
            return source[0].Id;
        }
        catch
        {
            return ElementId.InvalidElementId;
        }
    }

    /// <summary>
    /// Only rooms in the current selection are returned; other selected elements are ignored, and a
    /// null document gives an empty list.
    /// </summary>
    public static List<Room> Rooms(UIDocument uiDocument)
    {
        List<Room> list = new List<Room>();
        if (uiDocument == null || uiDocument.Document == null)
        {
            return list;
        }

        Document document = uiDocument.Document;
        try
        {
            foreach (ElementId elementId in uiDocument.Selection.GetElementIds())
            {
                if (document.GetElement(elementId) is Room item)
                {
                    list.Add(item);
                }
            }
        }
        catch
        {
        }

        return list;
    }

    /// <summary>
    /// A filled region of the type along the finish boundary of each room, on the plan. Rooms of another
    /// level and outlines the plan already holds in that type are skipped; so is a room whose boundary
    /// cannot be read. All regions are made in one edit.
    /// </summary>
    public static ImportSummary ByRooms(Document document, View view, IEnumerable<Room> rooms, ElementId typeId, string typeName)
    {
        ImportSummary summary = new ImportSummary();
        ElementId type = ResolveFilledRegionType(document, typeId, typeName, out string? fallbackName);
        // When both tests fail, the plan message wins: the "no type" message is chosen only when
        // the view is a plan.
        if (!(view is ViewPlan plan) || type == ElementId.InvalidElementId)
        {
            summary.Error = view is ViewPlan ? "В проекте нет ни одного типа заполненной области." : "Штриховка ставится на план: откройте план этажа.";
            summary.Failures.Add(summary.Error);
            return summary;
        }

        // A plan without an associated level leaves levelId null, which turns the level filter off
        // for every room.
        ElementId? levelId = plan.GenLevel?.Id;
        summary.ViewLevel = plan.GenLevel?.Name;
        // Seeded with regions of the resolved type already on the plan; the loop adds each new
        // outline so later duplicates count as Already.
        List<IList<IList<(double, double)>>> outlines = CollectExistingOutlines(document, view, type);
        using (Transaction transaction = ApiContext.Begin(document, "AlraDex: штриховка помещений"))
        {
            foreach (Room room in rooms)
            {
                if (levelId != null && !IsOnLevel(room, levelId))
                {
                    summary.OtherLevel++;
                    continue;
                }

                // An empty result means the boundary could not be read or one of its loops was
                // unusable; the room counts as Skipped.
                List<CurveLoop> loops = GetRoomLoops(room, view);
                if (loops.Count == 0)
                {
                    summary.Skipped++;
                    continue;
                }

                // A null outline, from a failed tessellation, skips the duplicate check, so the
                // region is still created.
                IList<IList<(double, double)>>? outline = ToOutline(loops);
                if (outline != null && outlines.Any(existing => LoopComparer.LoopSetsMatch(outline, existing)))
                {
                    summary.Already++;
                    continue;
                }

                try
                {
                    FilledRegion.Create(document, type, view.Id, loops);
                    summary.Created++;
                    if (outline != null)
                    {
                        outlines.Add(outline);
                    }
                }
                catch (Exception ex)
                {
                    // A failed creation is recorded for that room only; the remaining rooms are
                    // still processed in the same transaction.
                    summary.Failures.Add(GetRoomLabel(room) + ": " + RevitErrors.Explain(ex));
                }
            }

            // If the commit fails, no region is kept, so Created drops to zero, while Already,
            // OtherLevel and Skipped stay as counted.
            if (!ApiContext.Commit(transaction, out string error))
            {
                summary.Created = 0;
                summary.Failures.Add(ApiContext.RolledBack("Revit отменил правку, штриховки не созданы.", error));
            }
        }

        // Each part is passed as null when its case did not occur: the type substitution, rooms
        // from other levels and already-hatched rooms.
        summary.Note = Glue.Sentences(
            fallbackName == null ? null : "Типа «" + typeName + "» нет в модели, взят «" + fallbackName + "»",
            summary.OtherLevel == 0 ? null : "Не с уровня «" + summary.ViewLevel + "» плана, пропущено: " + summary.OtherLevel,
            summary.Already == 0 ? null : "Уже заштриховано этим типом, пропущено: " + summary.Already);
        return summary;
    }

    /// <summary>
    /// A room with no level, an invalid level id or an unreadable level counts as on the level, so
    /// only a room clearly on another level is excluded.
    /// </summary>
    private static bool IsOnLevel(Room room, ElementId levelId)
    {
        try
        {
            ElementId roomLevelId = ((Element)room).LevelId;
            return roomLevelId == null || roomLevelId == ElementId.InvalidElementId || roomLevelId == levelId;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Keeps only filled regions owned by this view and of the given type. Regions whose boundaries
    /// throw are skipped, and any other exception returns the outlines gathered so far.
    /// </summary>
    private static List<IList<IList<(double, double)>>> CollectExistingOutlines(Document document, View view, ElementId typeId)
    {
        List<IList<IList<(double, double)>>> list = new List<IList<IList<(double, double)>>>();
        try
        {
            foreach (FilledRegion item in new FilteredElementCollector(document, view.Id).OfClass(typeof(FilledRegion)).Cast<FilledRegion>())
            {
                if (item.OwnerViewId != view.Id || item.GetTypeId() != typeId)
                {
                    continue;
                }

                IList<CurveLoop>? boundaries;
                try
                {
                    boundaries = item.GetBoundaries();
                }
                catch
                {
                    continue;
                }

                IList<IList<(double, double)>>? outline = ToOutline(boundaries);
                if (outline != null)
                {
                    list.Add(outline);
                }
            }
        }
        catch
        {
        }

        return list;
    }

    /// <summary>
    /// Flattens loops to XY point lists: each curve is tessellated and its last point dropped,
    /// since it repeats the next curve's first. A square of four lines, each tessellated to two
    /// points, gives four points. Null input, any exception or no loops gives null.
    /// </summary>
    private static IList<IList<(double, double)>>? ToOutline(IEnumerable<CurveLoop>? loops)
    {
        if (loops == null)
        {
            return null;
        }

        List<IList<(double, double)>> list = new List<IList<(double, double)>>();
        try
        {
            foreach (CurveLoop item in loops)
            {
                List<(double, double)> points = new List<(double, double)>();
                foreach (Curve curve in item)
                {
                    IList<XYZ> tessellated = curve.Tessellate();
                    for (int i = 0; i < tessellated.Count - 1; i++)
                    {
                        points.Add((tessellated[i].X, tessellated[i].Y));
                    }
                }

                list.Add(points);
            }
        }
        catch
        {
            return null;
        }

        if (list.Count <= 0)
        {
            return null;
        }

        return list;
    }

    /// <summary>
    /// Reads finish-face boundary loops and moves each curve vertically so it starts at the view
    /// origin's height. A curve starting at Z = 10 on a view at Z = 0 moves down by 10. Curves
    /// shorter than 0.0001 are left out. If any loop fails, ends empty or stays open, the whole
    /// room gets an empty list rather than a partial set of loops.
    /// </summary>
    private static List<CurveLoop> GetRoomLoops(Room room, View view)
    {
        List<CurveLoop> list = new List<CurveLoop>();
        if (room == null || view == null)
        {
            return list;
        }

        IList<IList<BoundarySegment>>? boundarySegments;
        try
        {
            boundarySegments = room.GetBoundarySegments(new SpatialElementBoundaryOptions
            {
                SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
            });
        }
        catch
        {
            return list;
        }

        if (boundarySegments == null)
        {
            return list;
        }

        double z = view.Origin?.Z ?? 0.0;
        foreach (IList<BoundarySegment> item in boundarySegments)
        {
            if (item == null || item.Count == 0)
            {
                continue;
            }

            CurveLoop curveLoop = new CurveLoop();
            bool valid = true;
            foreach (BoundarySegment segment in item)
            {
                Curve curve;
                try
                {
                    curve = segment.GetCurve();
                }
                catch
                {
                    valid = false;
                    break;
                }

                if (curve == null || curve.Length < 0.0001)
                {
                    continue;
                }

                try
                {
                    XYZ endPoint = curve.GetEndPoint(0);
                    curveLoop.Append(curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0.0, 0.0, z - endPoint.Z))));
                }
                catch
                {
                    valid = false;
                    break;
                }
            }

            if (!valid || curveLoop.NumberOfCurves() == 0 || curveLoop.IsOpen())
            {
                return new List<CurveLoop>();
            }

            list.Add(curveLoop);
        }

        return list;
    }

    private static string GetViewName(View view)
    {
        try
        {
            return ((Element)view).Name ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Label used in failure messages: fixed table text for a null room, otherwise a table prefix
    /// followed by the room's name, or table placeholder text when the name is empty.
    /// </summary>
    private static string GetRoomLabel(Room room)
    {
        if (room == null)
        {
            return StringTable.StringEntry219();
        }

        Parameter parameter = ((Element)room).get_Parameter(BuiltInParameter.ROOM_NAME);
        string? text = parameter?.AsString();
        return string.Concat(StringTable.StringEntry220(), string.IsNullOrEmpty(text) ? StringTable.StringEntry221() : text);
    }
}
