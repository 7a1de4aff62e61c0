/*
 * Holds a private key helper that forwards to DimensionAligner.GetDimensionKey, and SplitReport, a
 * mutable tally of split, created and skipped counts with failure and note lists.
 */
using System;
using System.Collections.Generic;

namespace App.GridDimensioning
{
    public static class DimensionTools
    {

        private static String GetDimensionKey(Autodesk.Revit.DB.Dimension dimension) => DimensionAligner.GetDimensionKey(dimension);
        public class SplitReport
        {
            public int Split { get; set; }
            public int Created { get; set; }
            public int Skipped { get; set; }
            public List<string> Failures { get; } = new List<string>();
            public List<string> Notes { get; } = new List<string>();
        }
    }
}
