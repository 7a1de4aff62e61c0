/*
 * Holds up to four loaded family symbols and picks the one matching an opening task through
 * ShapeResolver. Both ResolveSlab and SelectFamily pass the task's orientation, the round check
 * and the four "is loaded" flags in the same positional order.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace App.Model
{
    public sealed class FamilySelector
    {
        public FamilySymbol Rectangular;
        public FamilySymbol Round;
        public FamilySymbol SlabRectangular;
        public FamilySymbol SlabRound;

        public IEnumerable<FamilySymbol> Families()
        {
            // A symbol placed in several slots is yielded once, and empty slots are skipped.
            var seenSymbols = new HashSet<ElementId>();
            foreach (var fs in new[] { Rectangular, Round, SlabRectangular, SlabRound })
                if (fs != null && seenSymbols.Add(fs.Id)) yield return fs;
        }

        public bool? ResolveSlab(OpeningData task)
        {
            bool bothCuts;
            if (ShapeResolver.ResolveShape(
                    task.Vertical, task.Shape == ProfileShape.Round,
                    Rectangular != null, Round != null, SlabRectangular != null, SlabRound != null,
                    out bothCuts) >= 0)
                return bothCuts;
            // Null means no loaded symbol fits the task; otherwise the result is ShapeResolver's
            // bothCuts flag.
            return null;
        }

        /// <summary>Exact family symbol for round/rectangular × wall/slab, or null if it is not loaded.</summary>
        public FamilySymbol SelectFamily(OpeningData task)
        {
            // Results 0 to 3 map to the four slots in declaration order; -1 means none fits, so
            // the method returns null.
            switch (ShapeResolver.ResolveShape(
                task.Vertical, task.Shape == ProfileShape.Round,
                Rectangular != null, Round != null, SlabRectangular != null, SlabRound != null,
                out _))
            {
                case 0: return Rectangular;
                case 1: return Round;
                case 2: return SlabRectangular;
                case 3: return SlabRound;
                default: return null;
            }
        }
    }
}
