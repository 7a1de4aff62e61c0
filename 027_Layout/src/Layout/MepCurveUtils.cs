using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.Core;
using App.Layout;
using App.Strings;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using B;

namespace Layout;

public static class MepCurveUtils
{
  /// <summary>
  /// Revit's internal length unit is the foot, so dividing a length in feet by this gives
  /// millimetres: 10 ft becomes 3048 mm.
  /// </summary>
  private const double MmToFeet = 1 / 304.8;
  // A point-snap tolerance, in feet (about 3 mm).
  private const double PointTol = 0.01;

  // Revit categories whose instances can be spun about their vertical axis.
  private static readonly BuiltInCategory[] RotateCategories =
  [
    BuiltInCategory.OST_PipeFitting,     BuiltInCategory.OST_PipeAccessory,     BuiltInCategory.OST_PipeCurves,
    BuiltInCategory.OST_FabricationHangerAccessory,
    BuiltInCategory.OST_FabricationHangers,
    BuiltInCategory.OST_FabricationDuctwork,
    BuiltInCategory.OST_FabricationPipework,
    BuiltInCategory.OST_FabricationCable,
    BuiltInCategory.OST_FabricationConduit,
    BuiltInCategory.OST_FabricationRouteRun,
    BuiltInCategory.OST_FabricationWorkPointOnCurve,
    BuiltInCategory.OST_FabricationPartAnnotations,
    BuiltInCategory.OST_FabricationPart,
    BuiltInCategory.OST_DuctCurves,      BuiltInCategory.OST_DuctFitting,     BuiltInCategory.OST_DuctAccessory,
    BuiltInCategory.OST_DuctTerminal,    BuiltInCategory.OST_CableTray,       BuiltInCategory.OST_CableTrayFitting,
    BuiltInCategory.OST_Conduit,         BuiltInCategory.OST_ConduitFitting,
    BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_ElectricalCircuit
  ];

  #region context helpers

  /// <summary>MEP curves in the current selection.</summary>
  public static List<MEPCurve> GetSelectedMepCurves(UIDocument? uidoc)
  {
    var result = new List<MEPCurve>();
    // A missing document gives an empty list rather than an exception.
    if (uidoc?.Document == null)
      return result;
    Document doc = uidoc.Document;
    try
    {
      foreach (ElementId id in uidoc.Selection.GetElementIds())
        if (doc.GetElement(id) is MEPCurve curve)
          result.Add(curve);
    }
    catch
    {
      // An unreadable selection yields the curves gathered so far.
    }

    return result;
  }

  /// <summary>Whether the element is a Pipe or Duct.</summary>
  public static bool IsPipeOrDuct(MEPCurve? curve) => curve is Pipe or Duct;

  /// <summary>The element's length in millimetres.</summary>
  public static double? GetLengthMm(MEPCurve? curve)
  {
    Line? line = LineOf(curve);
    return line == null ? null : (double?)(line.Length / MmToFeet);
  }

  /// <summary>The elevation of the host model's base point.</summary>
  public static double GetBasePointElevation(Document? doc)
  {
    // Without a document or a readable base point, heights are measured from the internal zero at
    // 0 ft.
    if (doc == null)
      return 0;
    try
    {
      BasePoint? projectBase = BasePoint.GetProjectBasePoint(doc);
      return projectBase?.Position.Z ?? 0;
    }
    catch
    {
      return 0;
    }
  }

  /// <summary>The curve's centre height above the project base point, in millimetres.</summary>
  public static double? GetMidElevationMm(MEPCurve? curve)
  {
    Line? line = LineOf(curve);
    if (line == null)
      return null;
    // Both arguments are in internal feet. The centre height is the mean of the end heights, so
    // ends at 10 ft and 12 ft give 11 ft.
    return GeometryRules.DifferenceMm((line.GetEndPoint(0).Z + line.GetEndPoint(1).Z) / 2, GetBasePointElevation(curve!.Document));
  }

  #endregion

  #region Operations

  /// <summary>
  ///   Puts the axes of the level curves at the elevation, in millimetres above the project base point.
  ///   Sloped and vertical curves have no one elevation and are skipped.
  /// </summary>
  public static OperationResult Align(Document document, List<MEPCurve> curves, double elevationMm)
  {
    var resolver = new WorksharingOwnerResolver();
    double target = GeometryRules.AddMmToFeet(elevationMm, GetBasePointElevation(document));
    return Run(document, "AlraDex: выровнять по отметке", result => Each(result, curves, curve =>
    {
      Line? line = LineOf(curve);
      if (line == null)
      {
        result.CountSkip("не прямые");
        return;
      }

      XYZ start = line.GetEndPoint(0), end = line.GetEndPoint(1);
      SlopeKind slope = GeometryRules.ClassifySlope(start.Z, end.Z, Length(start, end));
      if (slope != SlopeKind.Level)
      {
        result.CountSkip(slope == SlopeKind.Sloped ? "наклонные" : "вертикальные");
        return;
      }

      // Moving a curve drags its fittings and, through them, the next curves, so two rings are checked.
      string? busy = CheckConnections(resolver, curve, true);
      if (busy != null)
      {
        result.RecordBusy(busy);
        return;
      }

      double shift = target - (start.Z + end.Z) / 2;
      if (GeometryRules.IsWithinTolerance(shift))
      {
        result.CountSkip("уже на отметке");
        return;
      }

      ElementTransformUtils.MoveElement(document, curve.Id, new XYZ(0, 0, shift));
      result.Done++;
    }));
  }

  /// <summary>
  ///   Cuts pipes and ducts into pieces of the length in millimetres from their start, with unions at the
  ///   cuts; other curves are skipped.
  /// </summary>
  public static OperationResult Split(Document document, List<MEPCurve> curves, double pieceMm)
  {
    var resolver = new WorksharingOwnerResolver();
    var problemTypeIds = new HashSet<ElementId>();
    double maxLength = pieceMm * MmToFeet;
    return Run(document, "AlraDex: разделить по длине", result => Each(result, curves, curve =>
    {
      if (!IsPipeOrDuct(curve))
      {
        result.CountSkip("лотки и короба");
        return;
      }

      Line? line = LineOf(curve);
      if (line == null)
      {
        result.CountSkip("не прямые");
        return;
      }

      if (line.Length <= maxLength * 1.001)
      {
        result.CountSkip("не длиннее куска");
        return;
      }

      string? busy = CheckConnections(resolver, curve, false);
      if (busy != null)
      {
        result.RecordBusy(busy);
        return;
      }

      int cuts = SplitCurve(document, curve, maxLength, problemTypeIds, out bool hitLimit, out int failedUnions);
      if (cuts == 0)
      {
        result.RecordSkip(DescribeElement(curve) + ": Revit не разрезал");
        return;
      }

      result.Done++;
      result.Cuts += cuts;
      result.Unjoined += failedUnions;
      if (hitLimit)
        result.Partial++;
    }));
  }

  /// <summary>Turns each element about its own axis by the angle in degrees.</summary>
  public static OperationResult Rotate(Document document, List<Element> elements, double angleDeg)
  {
    var resolver = new WorksharingOwnerResolver();
    return Run(document, "AlraDex: повернуть по оси", result => Each(result, elements, element =>
    {
      Line? axis = DirectionOf(element);
      if (axis == null)
      {
        result.CountSkip("нет оси");
        return;
      }

      string? busy = CheckConnections(resolver, element, false);
      if (busy != null)
      {
        result.RecordBusy(busy);
        return;
      }

      ElementTransformUtils.RotateElement(document, element.Id, axis, angleDeg * Math.PI / 180);
      result.Done++;
    }));
  }

  /// <summary>One transaction for the whole run; a commit that Revit refuses leaves that failure alone.</summary>
  private static OperationResult Run(Document document, string name, Action<OperationResult> edit)
  {
    var result = new OperationResult();
    string detail;
    using (Transaction transaction = ApiContext.Begin(document, name))
    {
      edit(result);
      if (ApiContext.Commit(transaction, out detail))
        return result;
    }

    var refused = new OperationResult();
    refused.AddFailure(ApiContext.RolledBack("Revit отменил правку целиком, модель не изменена.", detail));
    return refused;
  }

  /// <summary>An element whose edit throws is skipped with the reason; the others go on.</summary>
  private static void Each<T>(OperationResult result, IEnumerable<T> elements, Action<T> edit) where T : Element
  {
    foreach (T element in elements)
      try
      {
        edit(element);
      }
      catch (Exception ex)
      {
        result.RecordSkip(DescribeElement(element) + ": " + RevitErrors.Explain(ex));
      }
  }

  #endregion

  #region Split

  /// <summary>
  ///   Splits the curve into pieces of at most <paramref name="maxLength" /> (in feet). Returns the
  ///   number of cuts made; reports whether the iteration limit was hit and how many unions failed.
  /// </summary>
  private static int SplitCurve(Document document, MEPCurve curve, double maxLength, HashSet<ElementId> problemTypeIds,
    out bool hitLimit, out int failedUnions)
  {
    MEPCurve current = curve;
    int cuts = 0;
    hitLimit = false;
    failedUnions = 0;
    Line? line = LineOf(curve);
    if (line == null)
      return 0;
    // This bounds the loop. A 25 ft run with a 10 ft limit needs 2 cuts, and the bound is
    // ceil(2.5) + 2 = 5.
    int maxIterations = (int)Math.Ceiling(line.Length / maxLength) + 2;
    // This is read before any break, because breaking reshapes the original element and its end
    // points move between the parts.
    XYZ tipEnd = line.GetEndPoint(1);
    int iterations = 0;
    while (true)
    {
      Line? currentLine = LineOf(current);
      // The 0.1 % slack stops rounding from cutting a sliver. With a 10 ft limit, a 10.009 ft
      // piece stays whole.
      if (currentLine == null || currentLine.Length <= maxLength * 1.001)
        break;
      if (iterations >= maxIterations)
      {
        hitLimit = true;
        break;
      }

      // The cut lies exactly maxLength from the current start, so every piece cut off is full
      // length and only the last one is shorter.
      XYZ cut = currentLine.GetEndPoint(0) + currentLine.Direction.Normalize() * maxLength;
      ElementId breakId;
      // Only pipes and ducts are broken here. Any other curve ends the loop with the cuts made so
      // far.
      if (current is Pipe)
        breakId = PlumbingUtils.BreakCurve(document, current.Id, cut);
      else if (current is Duct)
        breakId = MechanicalUtils.BreakCurve(document, current.Id, cut);
      else
        break;

      if (breakId == null || breakId == ElementId.InvalidElementId)
        break;
      if (document.GetElement(breakId) is not MEPCurve second)
        break;

      cuts++;
      // The part containing the run's original end stays the current segment.
      bool first = TouchesPoint(second, tipEnd) || !TouchesPoint(current, tipEnd);
      MEPCurve keep = first ? second : current;
      MEPCurve discard = ReferenceEquals(keep, second) ? current : second;
      // Drop a union fitting onto the boundary, so the model stays connected.
      if (!UnionIfConnected(document, discard, keep, cut, problemTypeIds))
        failedUnions++;
      current = keep;
      iterations++;
    }

    return cuts;
  }

  /// <summary>Whether the curve has an end (at tolerance) at the given point.</summary>
  private static bool TouchesPoint(MEPCurve curve, XYZ point)
  {
    Line? line = LineOf(curve);
    if (line == null)
      return false;
    return line.GetEndPoint(0).DistanceTo(point) < PointTol || line.GetEndPoint(1).DistanceTo(point) < PointTol;
  }

  /// <summary>Places a union fitting between two curves at the point; element types that failed once are skipped.</summary>
  private static bool UnionIfConnected(Document document, MEPCurve oldPart, MEPCurve along, XYZ point,
    HashSet<ElementId> problemTypeIds)
  {
    ElementId typeId = TypeIdOf(oldPart);
    // A type whose union failed once is not retried for the rest of the run, which spares a
    // failing sub-transaction per cut. The skip still counts as a failure.
    if (problemTypeIds.Contains(typeId))
      return false;

    Connector? first = ConnectorNear(oldPart, point);
    Connector? second = ConnectorNear(along, point);
    // Connectors of a freshly broken curve may not sit at the cut until the document regenerates,
    // so one regeneration is tried before giving up.
    if (first == null || second == null)
    {
      try
      {
        document.Regenerate();
      }
      catch
      {
        // Re-reading the connectors is the only cost of a failed regeneration.
      }

      first = ConnectorNear(oldPart, point);
      second = ConnectorNear(along, point);
    }

    if (first == null || second == null)
      return false;
    try
    {
      // Curves that are already joined need no fitting and count as a success.
      if (first.IsConnectedTo(second))
        return true;
    }
    catch
    {
      // A connector that will not report its own connection state does not stop the
      // union attempt.
    }

    using SubTransaction attempt = new(document);
    // The sub-transaction lets a failed fitting be rolled back without losing the cuts. It needs
    // an open transaction around it.
    attempt.Start();
    try
    {
      document.Create.NewUnionFitting(first, second);
      attempt.Commit();
      return true;
    }
    catch
    {
      try
      {
        attempt.RollBack();
      }
      catch
      {
        // Withdrawing the attempt is the only cost of a failed rollback.
      }

      // An unreadable type is recorded as InvalidElementId, so all such parts share one skip
      // entry.
      problemTypeIds.Add(typeId);
      return false;
    }
  }

  /// <summary>The curve's end connector at the given point, or null.</summary>
  private static Connector? ConnectorNear(MEPCurve curve, XYZ point)
  {
    foreach (Connector connector in ConnectorsOf(curve))
      try
      {
        // Only end connectors count. One within PointTol (about 3 mm) of the point matches, and
        // the first match wins.
        if (connector.ConnectorType != ConnectorType.End)
          continue;
        if (connector.Origin.DistanceTo(point) < PointTol)
          return connector;
      }
      catch
      {
        // Connectors that do not answer their end points are simply not a match.
      }

    return null;
  }

  /// <summary>The element's type, or invalid when it cannot be read.</summary>
  private static ElementId TypeIdOf(Element element)
  {
    try
    {
      return element.GetTypeId();
    }
    catch
    {
      return ElementId.InvalidElementId;
    }
  }

  #endregion

  #region Align

  /// <summary>Rotatable elements with an axis in the selection; also counts the elements skipped.</summary>
  public static List<Element> GetSelectedElements(UIDocument? uidoc, out int skipped)
  {
    var elements = new List<Element>();
    skipped = 0;
    if (uidoc?.Document == null)
      return elements;
    Document doc = uidoc.Document;
    try
    {
      foreach (ElementId id in uidoc.Selection.GetElementIds())
      {
        Element? element = doc.GetElement(id);
        // Ids that resolve to no element are neither kept nor counted as skipped.
        if (element == null)
          continue;
        // An element needs both a rotatable category and an axis; anything else is counted as
        // skipped.
        if (IsRotatable(element) && DirectionOf(element) != null)
          elements.Add(element);
        else
          skipped++;
      }
    }
    catch
    {
      // An unreadable selection yields the elements gathered so far.
    }

    return elements;
  }

  /// <summary>
  ///   Whether the element is not a curve and has no axis through two opposed end connectors.
  /// </summary>
  public static bool IsPointElement(Element element)
  {
    if (element == null || element is MEPCurve)
      return false;
    // Curves and fittings with a straight two-connector axis are not point elements. Tees and
    // other connector layouts are.
    return ConnectorAxisOf(element) == null;
  }

  /// <summary>Whether the element sits in one of the rotatable categories.</summary>
  private static bool IsRotatable(Element element)
  {
    try
    {
      ElementId? categoryId = element.Category?.Id;
      return categoryId != null && RotateCategories.Any(category => categoryId.Equals(new ElementId(category)));
    }
    catch
    {
      return false;
    }
  }

  /// <summary>
  ///   The element's axis: along a curve, through its two end connectors, or vertical at its location point.
  /// </summary>
  private static Line? DirectionOf(Element element)
  {
    Line? line = LineOf(element as MEPCurve);
    if (line != null)
    {
      XYZ start = line.GetEndPoint(0);
      XYZ axis = line.GetEndPoint(1) - line.GetEndPoint(0);
      return AxisLine(start, axis);
    }
    // The axis is tried in order: the curve's baseline, then the two-connector axis, then a
    // one-foot vertical line at the location point. With none of these the element has no axis.
    Line? connectorAxis = ConnectorAxisOf(element);
    if (connectorAxis != null)
      return connectorAxis;
    try
    {
      var locationPoint = element.Location as LocationPoint;
      if (locationPoint == null)
        return null;
      XYZ point = locationPoint.Point;
      return Line.CreateBound(point, point + XYZ.BasisZ);
    }
    catch
    {
      return null;
    }
  }

  /// <summary>The axis through the element's two end connectors when they are aligned and opposed, or null.</summary>
  private static Line? ConnectorAxisOf(Element? element)
  {
    if (element == null || element is MEPCurve)
      return null;
    try
    {
      var ends = new List<Connector>();
      foreach (Connector connector in ConnectorsOf(element))
        try
        {
          if (connector.ConnectorType == ConnectorType.End)
            ends.Add(connector);
        }
        catch
        {
          // A connector that will not classify is not an end.
        }

      // Exactly two end connectors are needed, so a tee or a cap yields no axis.
      if (ends.Count != 2)
        return null;
      XYZ first = ends[0].Origin;
      XYZ second = ends[1].Origin;
      XYZ firstNormal = ends[0].CoordinateSystem.BasisZ;
      XYZ secondNormal = ends[1].CoordinateSystem.BasisZ;
      if (!GeometryRules.AreAlignedAndOpposed(ToVector(first), ToVector(firstNormal), ToVector(second), ToVector(secondNormal)))
        return null;
      return AxisLine(first, second - first);
    }
    catch
    {
      return null;
    }
  }

  /// <summary>A line from the origin along the direction, turned to point upward.</summary>
  private static Line AxisLine(XYZ origin, XYZ between)
  {
    Vector3D axis = GeometryRules.MakeUpward(ToVector(between));
    return Line.CreateBound(origin, origin + new XYZ(axis.X, axis.Y, axis.Z));
  }

  /// <summary>The point as a layout vector.</summary>
  private static Vector3D ToVector(XYZ point) => new(point.X, point.Y, point.Z);

  /// <summary>The length of the projection onto the horizontal plane.</summary>
  private static double Length(XYZ a, XYZ b)
  {
    double dx = b.X - a.X;
    double dy = b.Y - a.Y;
    return Math.Sqrt(dx * dx + dy * dy);
  }

  /// <summary>The baseline line of the element, or null.</summary>
  private static Line? LineOf(MEPCurve? curve)
  {
    if (curve == null)
      return null;
    try
    {
      var locationCurve = curve.Location as LocationCurve;
      // Arcs and other non-line curves give null, so curved runs get no length, height or split.
      return locationCurve?.Curve as Line;
    }
    catch
    {
      return null;
    }
  }

  /// <summary>The connectors of a curve or family instance.</summary>
  private static List<Connector> ConnectorsOf(Element element)
  {
    var result = new List<Connector>();
    try
    {
      ConnectorSet? set = null;
      var curve = element as MEPCurve;
      if (curve != null)
        set = curve.ConnectorManager?.Connectors;
      else if (element is FamilyInstance instance) set = instance.MEPModel?.ConnectorManager?.Connectors;

      if (set == null)
        return result;
      foreach (Connector connector in set)
        if (connector != null)
          result.Add(connector);
    }
    catch
    {
      // A connector system that refuses to enumerate yields the connectors gathered so far.
    }

    return result;
  }

  /// <summary>Whether the connector is a physical connector worth following.</summary>
  private static bool Is(Connector connector)
  {
    try
    {
      return (connector.ConnectorType & ConnectorType.Physical) != 0;
    }
    catch
    {
      return false;
    }
  }

  /// <summary>Owning elements connected to the root element by physical connectors.</summary>
  private static List<Element> ElementsConnectedTo(Element root, bool deep)
  {
    var elements = new List<Element>();
    // Seeding with the root keeps it out of the result and stops cycles from revisiting elements.
    var seen = new HashSet<ElementId> { root.Id };
    var level = new List<Element> { root };
    int depth = 0;
    // This is a breadth-first walk: one ring of neighbours per pass, or two rings when deep is
    // set.
    while (depth < (deep ? 2 : 1) && level.Count > 0)
    {
      var next = new List<Element>();
      foreach (Element step in level)
        foreach (Connector connector in ConnectorsOf(step))
        {
          if (!Is(connector))
            continue;
          ConnectorSet? referencees;
          try
          {
            if (!connector.IsConnected)
              continue;
            referencees = connector.AllRefs;
          }
          catch
          {
            continue;
          }

          if (referencees == null)
            continue;
          foreach (Connector referencee in referencees)
          {
            Element owner;
            try
            {
              if (referencee == null || !Is(referencee))
                continue;
              owner = referencee.Owner;
            }
            catch
            {
              continue;
            }

            // System elements also hold connector references but are not neighbours. seen.Add
            // rejects an element reached a second time.
            if (owner == null || owner is MEPSystem || !seen.Add(owner.Id))
              continue;
            elements.Add(owner);
            // Curves are reported but not walked through, so the second ring only extends past
            // fittings and equipment.
            if (owner is not MEPCurve)
              next.Add(owner);
          }
        }

      level = next;
      depth++;
    }

    return elements;
  }

  /// <summary>
  ///   A message for the element, or an element connected to it, that the resolver reports on;
  ///   null when there is none or the model is not workshared.
  /// </summary>
  private static string? CheckConnections(WorksharingOwnerResolver resolver, Element element, bool deep)
  {
    if (element == null)
      return null;
    try
    {
      // Ownership exists only in a workshared model; other models are never flagged.
      if (!element.Document.IsWorkshared)
        return null;
    }
    catch
    {
      return null;
    }

    string? ownOwner = resolver.GetOtherOwner(element);
    // The element's own owner is reported before any neighbour, and only the first neighbour found
    // is named.
    if (ownOwner != null)
      return DescribeElement(element) + StringTable.GetString138() + ownOwner + StringTable.GetString102();
    foreach (Element connected in ElementsConnectedTo(element, deep))
    {
      string? owner = resolver.GetOtherOwner(connected);
      if (owner != null)
        return DescribeElement(element) + StringTable.GetString139() + DescribeElement(connected) + StringTable.GetString140() + owner + StringTable.GetString102();
    }

    return null;
  }

  /// <summary>The element's category name and id, for messages.</summary>
  public static string DescribeElement(Element? element)
  {
    try
    {
      // A null element or an unreadable category falls into the catch and gets the fallback text.
      return (element!.Category != null ? element.Category.Name : StringTable.GetString141()) + StringTable.GetString88() + element.Id?.ToString();
    }
    catch
    {
      return StringTable.GetString142();
    }
  }

  #endregion
}
