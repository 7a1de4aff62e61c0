/*
 * Turns a list of plain points into a numbering sequence of point indices, so the order is worked
 * out without Revit objects. Arrange chooses the sort keys from the order value, and Snap groups
 * nearby coordinates into shared rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NumberOrder = ParamsCore.ArrangeOrder;

namespace AlraDex.Params.Models
{
    /// <summary>
    /// Подбор порядка обхода. Отдельно от Revit, чтобы порядок считался без API Revit.
    /// </summary>
    public static class NumberingOrder
    {
        /// <summary>Порядок обхода: индексы точек, от начала к концу нумерации.</summary>
        public static IList<int> Arrange(IList<NumberingPoint> points, NumberOrder order, double band)
        {
            // Null or empty input gives an empty index list rather than an exception.
            if (points == null || points.Count == 0)
                return Array.Empty<int>();
            // A zero or negative band would make Snap divide by zero or reverse the rows, so 1 is
            // used instead.
            if (band <= 0)
                band = 1;
            IEnumerable<int> cycle = Enumerable.Range(0, points.Count);
            switch (order)
            {
                // LINQ OrderBy is stable, so points equal on every key keep their input order. Row
                // example with band 3.28: X values 2.0 and 3.0 both snap to row 0 and are then
                // ordered by Y, while X 3.5 falls into row 1.
                case NumberOrder.BottomToTop:
                    return cycle
                        .OrderBy(i => points[i].Floor)
                        .ThenBy(i => Snap(points[i].X, band))
                        .ThenBy(i => points[i].Y)
                        .ToList();
                case NumberOrder.ByHeight:
                    return cycle.OrderBy(i => points[i].Z).ThenBy(i => points[i].X).ToList();
                case NumberOrder.ByName:
                    return cycle.OrderBy(i => points[i].Name ?? string.Empty, System.StringComparer.CurrentCulture).ToList();
                default:
                    return cycle
                        .OrderBy(i => points[i].Floor)
                        .ThenBy(i => Snap(points[i].Y, band))
                        .ThenBy(i => points[i].X)
                        .ToList();
            }
        }

        /// <summary>Ряд по оси: расстояния мельче шага считаются одним рядом.</summary>
        public static double Snap(double value, double band)
        {
            return Math.Floor(value / band);
        }
    }
}
