/*
 * Decides the order in which points are numbered. OrderIndices sorts by Z then X, or by name, or
 * for row orders by the row that AssignRows gives each point and then by the coordinate along the
 * row. AcrossAxis picks the coordinate that separates rows, and AlongAxis picks the one that
 * orders points within a row.
 */
namespace ParamsCore;

using System;
using System.Collections.Generic;
using System.Linq;

// The order elements are numbered in: by height, by name, or in rows that are
// read one after another. Points of one floor whose cross position differs by
// no more than the tolerance share a row.
public static class RowOrdering
{
  public static IList<int> OrderIndices(IList<LocatedPoint> points, ArrangeOrder order, double tolerance)
  {
    if (points == null || points.Count == 0) return new int[0];
    var indices = Enumerable.Range(0, points.Count);
    switch (order)
    {
      case ArrangeOrder.ByHeight:
        return indices.OrderBy(index => points[index].Z).ThenBy(index => points[index].X).ToList();
      case ArrangeOrder.ByName:
        // Names compare in the current culture, so the order can change with the user's locale.
        return indices.OrderBy(index => points[index].Name ?? string.Empty, StringComparer.CurrentCulture).ToList();
      default:
        // Orders that have no rows get -1 for every point from AssignRows, so they sort by the
        // along axis alone.
        var rows = AssignRows(points, order, tolerance);
        var along = AlongAxis(order);
        return indices.OrderBy(index => rows[index]).ThenBy(index => along(points[index])).ToList();
    }
  }

  // The row of every point; -1 for every point when the order has no rows.
  public static int[] AssignRows(IList<LocatedPoint> points, ArrangeOrder order, double tolerance)
  {
    var rows = new int[points != null ? points.Count : 0];
    if (rows.Length == 0) return rows;
    if (order != ArrangeOrder.LeftToRight && order != ArrangeOrder.BottomToTop)
    {
      for (var index = 0; index < rows.Length; index++) rows[index] = -1;
      return rows;
    }
    // A zero, negative or NaN tolerance becomes 1, because NaN fails the > test as well.
    if (!(tolerance > 0d)) tolerance = 1d;
    var across = AcrossAxis(order);
    var sorted = Enumerable.Range(0, points.Count).OrderBy(index => points[index].Floor).ThenBy(index => across(points[index])).ToList();
    var row = 0;
    for (var position = 0; position < sorted.Count; position++)
    {
      if (position > 0)
      {
        var previous = points[sorted[position - 1]];
        var current = points[sorted[position]];
        // Each point is compared only with the one before it, so rows chain. With tolerance 1, Y
        // values 0, 0.8 and 1.6 share one row even though the ends are 1.6 apart.
        if (current.Floor != previous.Floor || across(current) - across(previous) > tolerance) row++;
      }
      rows[sorted[position]] = row;
    }
    return rows;
  }

  private static Func<LocatedPoint, double> AcrossAxis(ArrangeOrder order)
  {
    // LeftToRight forms rows by Y and orders along X; BottomToTop forms rows by X and orders along
    // Y.
    if (order != ArrangeOrder.BottomToTop) return point => point.Y;
    return point => point.X;
  }

  private static Func<LocatedPoint, double> AlongAxis(ArrangeOrder order)
  {
    if (order != ArrangeOrder.BottomToTop) return point => point.X;
    return point => point.Y;
  }
}
