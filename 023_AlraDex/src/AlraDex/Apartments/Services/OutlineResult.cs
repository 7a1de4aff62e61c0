/*
 * Holds the result of building an outline: an error text, notes, and candidate curve loops, each
 * with its points, a note and a rectangle flag.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlraDex.Apartments.Services
{
    public class OutlineCandidate
    {
        public CurveLoop Loop { get; set; }
        public string Note { get; set; }
        public bool IsRectangle { get; set; }
        public List<XYZ> Points { get; set; }
    }

    public class OutlineResult
    {
        public string Error { get; set; }
        public List<OutlineCandidate> Candidates { get; } = new List<OutlineCandidate>();
        public List<string> Notes { get; } = new List<string>();
    }
}
