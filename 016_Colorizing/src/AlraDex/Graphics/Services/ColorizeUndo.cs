/*
 * Tracks how far one named command has been stepped back through a stream of change steps, keeping
 * Depth and Lost across calls to Apply until Reset clears them. Apply counts how many names in
 * each step equal the tracked name. Undone steps raise Depth, Redone steps lower it, and any step
 * it cannot follow sets Lost. It then folds the outcome into one ColorizeTurn.
 */
using System.Collections.Generic;
using System.Linq;
using AlraDex.Core.Watch;

namespace AlraDex.Graphics.Services
{
    /// <summary>Counts how deep the steps of one named command go.</summary>
    public sealed class ColorizeUndo
    {
        private readonly string _name;

        public ColorizeUndo(string name)
        {
            // A null name becomes empty, so Count finds nothing and Apply can report a turn only
            // through the startMark and tooMany check.
            _name = name ?? string.Empty;
        }

        /// <summary>How many steps the command is now deep inside.</summary>
        public int Depth { get; private set; }

        /// <summary>True if the counter was no longer reliable.</summary>
        public bool Lost { get; private set; }

        /// <summary>Back to nothing, for a fresh run.</summary>
        public void Reset()
        {
            Depth = 0;
            Lost = false;
        }

        /// <summary>
        /// Walks the steps, counts those that carry the tracked name and says how the state changed.
        /// </summary>
        public ColorizeTurn Apply(IEnumerable<(ChangeOps Kind, IEnumerable<string> Names)> steps, int startMark, bool tooMany)
        {
            var foreign = false;
            var index = 0;
            var backMark = -1;
            if (steps != null)
            {
                foreach (var step in steps)
                {
                    // The position is taken before the skip below, so at counts every step,
                    // including those without the tracked name.
                    var at = index++;
                    var count = Count(step.Names);
                    if (count == 0)
                    {
                        continue;
                    }
                    foreign = true;
                    switch (step.Kind)
                    {
                        case ChangeOps.Done:
                            break;
                        case ChangeOps.Undone:
                            Depth += count;
                            break;
                        case ChangeOps.Redone:
                            // Redoing more than is undone leaves Depth as it was and sets Lost,
                            // which stays set until Reset.
                            if (count > Depth)
                            {
                                Lost = true;
                            }
                            else
                            {
                                Depth -= count;
                                if (Depth == 0)
                                {
                                    // Keeps the last step where Depth came back to zero. For
                                    // example, starting from Depth 0, an Undone step and then a
                                    // Redone step, one name each, set it to 1.
                                    backMark = at;
                                }
                            }
                            break;
                        default:
                            Lost = true;
                            break;
                    }
                }
            }
            // A start mark beyond the steps walked, together with tooMany, counts as touching the
            // command and sets Lost, so the result is Doubt.
            if (startMark > index && tooMany)
            {
                foreign = true;
                Lost = true;
            }
            if (!foreign)
            {
                return ColorizeTurn.None;
            }
            if (Lost)
            {
                return ColorizeTurn.Doubt;
            }
            if (Depth > 0)
            {
                return ColorizeTurn.Undone;
            }
            if (backMark < 0)
            {
                return ColorizeTurn.None;
            }
            // The result is Back only when the return to zero is the final step. With two steps
            // and startMark 0, Max(0, 2) - 1 is 1 and matches backMark 1. A third step without the
            // name gives 2, so the result is BackChanged.
            return backMark == System.Math.Max(startMark, index) - 1
                ? ColorizeTurn.Back
                : ColorizeTurn.BackChanged;
        }

        private int Count(IEnumerable<string> names)
        {
            if (names == null || _name.Length == 0)
            {
                return 0;
            }
            var count = 0;
            foreach (var name in names)
            {
                if (string.Equals(name, _name, System.StringComparison.Ordinal))
                {
                    count++;
                }
            }
            return count;
        }
    }
}
