/*
 * Computes plane polygon areas from parallel X and Y lists, including the area left after each
 * edge is shifted sideways by its own distance. ComputeInsetArea builds the shifted outline corner
 * by corner and passes it to ComputePolygonArea, a shoelace sum. Edge i runs from vertex i to
 * vertex i+1, wrapping to vertex 0, and offsets[i] belongs to that edge.
 */
using System;
using System.Collections.Generic;

namespace Apartments.Core
{
    public static class PolygonMath
    {
        /// <summary>
        /// Moves each edge along its right-hand normal (dy, -dx) by its offset and rebuilds each
        /// corner where neighbouring moved edges meet. For a counterclockwise 10 by 10 square,
        /// offsets of -1 give an 8 by 8 outline with area 64, and +1 gives 144. Invalid input, a
        /// zero-length edge or a reversing corner gives NaN.
        /// </summary>
        public static double ComputeInsetArea(
            IList<double> xs,
            IList<double> ys,
            IList<double> offsets)
        {
            if (xs == null || ys == null || offsets == null)
            {
                return double.NaN;
            }

            var count = xs.Count;
            if (count < 3 || ys.Count != count || offsets.Count != count)
            {
                return double.NaN;
            }

            var directionX = new double[count];
            var directionY = new double[count];
            for (var edge = 0; edge < count; edge++)
            {
                var dx = xs[(edge + 1) % count] - xs[edge];
                var dy = ys[(edge + 1) % count] - ys[edge];
                var length = Math.Sqrt(dx * dx + dy * dy);
                if (length < 1e-9)
                {
                    return double.NaN;
                }

                directionX[edge] = dx / length;
                directionY[edge] = dy / length;
            }

            var resultX = new List<double>();
            var resultY = new List<double>();
            for (var current = 0; current < count; current++)
            {
                var previous = (current + count - 1) % count;
                // prev* is this vertex moved with the previous edge and curr* is the same vertex
                // moved with the current edge. The new corner is where those two moved lines
                // cross.
                var prevX = xs[current] + offsets[previous] * directionY[previous];
                var prevY = ys[current] - offsets[previous] * directionX[previous];
                var currX = xs[current] + offsets[current] * directionY[current];
                var currY = ys[current] - offsets[current] * directionX[current];
                var cross = directionX[previous] * directionY[current] - directionY[previous] * directionX[current];
                if (Math.Abs(cross) > 1e-9)
                {
                    // Solves prev + t·dirPrev = curr + s·dirCurr by taking the cross product of
                    // both sides with dirCurr.
                    var t = ((currX - prevX) * directionY[current] - (currY - prevY) * directionX[current]) / cross;
                    resultX.Add(prevX + t * directionX[previous]);
                    resultY.Add(prevY + t * directionY[previous]);
                    continue;
                }

                // Parallel edges that point opposite ways form a spike with no corner. Edges that
                // point the same way keep prev, and add curr only when their offsets differ, so
                // the outline steps between the two lines.
                if (directionX[previous] * directionX[current] + directionY[previous] * directionY[current] < 0)
                {
                    return double.NaN;
                }

                resultX.Add(prevX);
                resultY.Add(prevY);
                if (Math.Abs(offsets[previous] - offsets[current]) > 1e-12)
                {
                    resultX.Add(currX);
                    resultY.Add(currY);
                }
            }

            return ComputePolygonArea(resultX, resultY);
        }

        public static double ComputePolygonArea(IList<double> xs, IList<double> ys)
        {
            if (xs == null || ys == null || xs.Count < 3 || xs.Count != ys.Count)
            {
                return 0;
            }

            var sum = 0.0;
            for (int index = 0; index < xs.Count; index++)
            {
                int next = (index + 1) % xs.Count;
                sum += xs[index] * ys[next] - xs[next] * ys[index];
            }

            // Taking the absolute value makes the result independent of winding, so a unit square
            // gives 1 either way.
            return Math.Abs(sum) / 2.0;
        }
    }
}
