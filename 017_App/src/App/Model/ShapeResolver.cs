/*
 * Maps the slab and round flags plus four availability flags to a shape index from 0 to 3, or -1
 * when none fits. bothCuts is set only for results 3 and 1.
 */
namespace App.Model
{
    public static class ShapeResolver
    {
        public static int ResolveShape(bool slab, bool round,
                            bool rectWall, bool rectFloor, bool roundWall, bool roundFloor,
                            out bool bothCuts)
        {
            bothCuts = false;
            // Example: a slab that is not round, with roundWall true, returns 2. A round non-slab
            // opening returns 1 only when rectFloor is true.
            if (slab)
            {
                if (round && roundFloor) { bothCuts = true; return 3; }
                if (roundWall) return 2;
                if (!rectWall) return -1;
                return 0;
            }

            if (round)
            {
                if (rectFloor) { bothCuts = true; return 1; }
                return -1;
            }

            if (!rectWall) return -1;
            return 0;
        }
    }
}
