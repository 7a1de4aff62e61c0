/*
 * Holds counts and total lengths in feet of smoothed and skipped items, plus a vertex list with
 * Skip and Jog flag lists.
 */
using System.Collections.Generic;

namespace App.WallCutting
{
    public sealed class SmoothingResult
    {
        public int Smoothed { get; set; }

        public int Skipped { get; set; }

        public double SmoothedFeet { get; set; }

        public double SkippedFeet { get; set; }

        public List<Vector2D> Vertices { get; } = new List<Vector2D>();

        public List<bool> Skip { get; } = new List<bool>();

        public List<bool> Jog { get; } = new List<bool>();
    }
}
