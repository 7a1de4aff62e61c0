using System;
using System.Collections.Generic;
using System.Linq;
using CopyBetween.Core;

namespace AlraDex.CopyBetween
{
    /// <summary>A target as the flow scheme sees it; Check sets the target's checkbox.</summary>
    public class CopyFlowTarget
    {
        public CopyFlowTarget(string title, bool isChecked, bool canCheck, Action<bool> check)
        {
            Title = title;
            IsChecked = isChecked;
            CanCheck = canCheck;
            Check = check;
        }

        public string Title { get; }
        public bool IsChecked { get; }
        public bool CanCheck { get; }
        public Action<bool> Check { get; }
    }

    /// <summary>One target box of the scheme: one checked target, or the rest of them stacked.</summary>
    public class FlowSlot
    {
        public FlowSlot(string title, int count)
        {
            Title = title;
            Count = count;
        }

        public string Title { get; }
        public int Count { get; }
    }

    /// <summary>
    /// The expected outcome of one copy run: the source and kind, the number of checked items and,
    /// per target box, what the items become there.
    /// </summary>
    public class CopyFlow
    {
        /// <summary>Boxes the scheme has room for; more checked targets share the last one.</summary>
        public const int MaxSlots = 3;

        public CopyFlow(ElementCategory kind, string source, int items, List<CopyFlowTarget> targets,
            bool hasExisting, bool skip = true, bool abortOnTypes = false, int existing = 0)
        {
            Kind = kind;
            Source = source;
            Items = items;
            Targets = targets ?? new List<CopyFlowTarget>();
            HasExisting = hasExisting;
            Skip = skip;
            AbortOnTypes = abortOnTypes;
            Existing = existing;

            var chosen = Targets.Where(t => t.IsChecked).ToList();
            int single = chosen.Count > MaxSlots ? MaxSlots - 1 : chosen.Count;
            Slots = chosen.Take(single).Select(t => new FlowSlot(t.Title, 1)).ToList();
            if (chosen.Count > single) Slots.Add(new FlowSlot("и ещё " + (chosen.Count - single), chosen.Count - single));

            Prompt = Targets.Count == 0 ? new[] { "Откройте", "вторую модель" }
                : !Targets.Any(t => t.CanCheck) ? new[] { "Модели только", "для чтения" }
                : new[] { "Отметьте", "приёмники" };
        }

        public ElementCategory Kind { get; }
        public string Source { get; }
        public int Items { get; }
        public List<CopyFlowTarget> Targets { get; }
        public bool HasExisting { get; }
        public bool Skip { get; }
        public bool AbortOnTypes { get; }
        /// <summary>How many of the checked items have their names taken in the checked targets.</summary>
        public int Existing { get; }
        public List<FlowSlot> Slots { get; }

        /// <summary>The two lines of the empty target box, shown while no target is checked.</summary>
        public string[] Prompt { get; }

        /// <summary>
        /// What the checked items become in a target box: the items whose names are free become new
        /// copies, and the Existing ones, whose names are taken, are skipped (when not skipped: for views
        /// a renamed copy; for types and materials the target's own kept). Types whose names are taken
        /// stop the whole copy when the duplicate types policy is to abort: all are skipped.
        /// </summary>
        public List<KeyValuePair<CopyOutcome, int>> Breakdown(FlowSlot slot)
        {
            var tally = new List<KeyValuePair<CopyOutcome, int>>();
            if (slot == null || Items <= 0) return tally;
            bool types = Kind == ElementCategory.TitleBlocks || Kind == ElementCategory.Materials;
            if (HasExisting && !Skip && types && AbortOnTypes)
            {
                tally.Add(new KeyValuePair<CopyOutcome, int>(CopyOutcome.Skipped, Items));
                return tally;
            }
            if (Items > Existing) tally.Add(new KeyValuePair<CopyOutcome, int>(CopyOutcome.New, Items - Existing));
            if (Existing > 0)
                tally.Add(new KeyValuePair<CopyOutcome, int>(
                    Skip ? CopyOutcome.Skipped : types ? CopyOutcome.Reused : CopyOutcome.Renamed, Existing));
            return tally;
        }

        /// <summary>True when the other flow would be drawn the same.</summary>
        public bool SameAs(CopyFlow other)
        {
            return other != null && Key() == other.Key();
        }

        private string Key()
        {
            return string.Join("\n", new object[] { Kind, Source, Items, HasExisting, Existing, Skip, AbortOnTypes, string.Join("|", Prompt) }
                .Concat(Slots.Select(s => s.Title + "\t" + s.Count)));
        }
    }
}
