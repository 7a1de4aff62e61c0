using System;
using System.Collections.Generic;
using AlraDex.Apartments.Models;
using System.Linq;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Facts of one stage's state, for the badge.
    /// </summary>
    public sealed class StageFacts
    {
        /// <summary>Stage has produced a report. False reads "didn't run", never "no remarks".</summary>
        public bool Ran { get; set; }

        /// <summary>Remarks it holds.</summary>
        public int Remarks { get; set; }

        /// <summary>Apartments it produced.</summary>
        public int Apartments { get; set; }

        /// <summary>The input changed after it ran.</summary>
        public bool Stale { get; set; }

        /// <summary>Apartments whose inputs moved since it ran.</summary>
        public int StaleCount { get; set; }

        /// <summary>Rooms Classify matched to no condition.</summary>
        public int Unmatched { get; set; }
    }

    /// <summary>Outcome of one stage, for the strip: a word on the chip and its tone.</summary>
    public sealed class StageBadge
    {
        /// <summary>
        /// A null text becomes empty so the chip binding never gets null.
        /// </summary>
        public StageBadge(string text, StageTone tone)
        {
            Text = text ?? string.Empty;
            Tone = tone;
        }

        public string Text { get; }
        public StageTone Tone { get; }

        public override string ToString() { return Text; }
    }

    /// <summary>
    /// Pure rules of the remarks screen: the stages' names, the numbering remark's sentence, and which fixes a remark gets to show.
    /// </summary>
    public static class RemarkRules
    {
        /// <summary>Stages in order of the work: the order the strip and the chips share, and the order remarks come out in.</summary>
        public static readonly IReadOnlyList<RemarkStage> Stages = new[]
        {
            RemarkStage.Check,
            RemarkStage.Assembly,
            RemarkStage.Calc,
            RemarkStage.Numbering,
            RemarkStage.Classify
        };

        /// <summary>Max buttons a remark shows before the rest go behind «Ещё».</summary>
        public const int MaxButtons = 2;

        /// <summary>Caption of the button that holds the fixes past <see cref="MaxButtons"/>.</summary>
        public const string MoreText = "Ещё";

        /// <summary>Caption of the chip that lifts the filter.</summary>
        public const string AllText = "Все";

        /// <summary>What the list holds before the first check.</summary>
        public const string NotRunText = "Нажмите «Проверить»: замечания появятся здесь";

        /// <summary>What the list holds when the stage ran and found nothing.</summary>
        public const string CleanText = "Замечаний нет";

        /// <summary>Fixes that edit a Revit parameter, so a remark that carries one hangs an editor off its row.</summary>
        public const FixActions Editors = FixActions.Purpose | FixActions.Name | FixActions.Value;

        /// <summary>Fixes every remark may show as an icon: show what it points at, or delete it.</summary>
        public const FixActions Icons = FixActions.Show | FixActions.Delete;

        /// <summary>True when the actions hold a parameter edit.</summary>
        public static bool HasEditor(FixActions actions) { return (actions & Editors) != 0; }

        /// <summary>
        /// Text for a stage that has no remarks.
        /// </summary>
        public static string CleanStageText(RemarkStage stage)
        {
            // Built on StageName, so a stage with no name gives «» here.
            return "У этапа «" + StageName(stage) + "» замечаний нет";
        }

        public static string StageName(RemarkStage stage)
        {
            switch (stage)
            {
                case RemarkStage.Check: return "Проверка";
                case RemarkStage.Assembly: return "Сбор";
                case RemarkStage.Calc: return "Расчёт";
                case RemarkStage.Numbering: return "Нумерация";
                case RemarkStage.Classify: return "Классификация";
                default: return string.Empty;
            }
        }

        /// <summary>A stage's place across the strip: 1..5, the number in Проверка-Сбор-Расчёт-Нумерация-Классификация.</summary>
        public static int StageNumber(RemarkStage stage) { return (int)stage + 1; }

        /// <summary>Caption of a filter chip: its stage and how many remarks carry it. The stage is null for «all».</summary>
        public static string ChipText(RemarkStage? stage, int count)
        {
            // Negative counts show as 0.
            return (stage.HasValue ? StageName(stage.Value) : AllText) + " " + Math.Max(0, count);
        }

        /// <summary>
        /// Remark count per stage, indexed by the stage's ordinal: the chips' badges. An ordinal past the five is ignored.
        /// </summary>
        public static int[] Count(IEnumerable<RemarkStage> stages)
        {
            int[] counts = new int[Stages.Count];
            foreach (RemarkStage stage in stages ?? Enumerable.Empty<RemarkStage>())
            {
                int at = (int)stage;
                if (at >= 0 && at < counts.Length)
                    counts[at]++;
            }

            return counts;
        }

        /// <summary>True when the filter leaves this stage's remarks on: no filter at all, or the filter that asked for it.</summary>
        public static bool Passes(RemarkStage stage, RemarkStage? filter)
        {
            return !filter.HasValue || filter.Value == stage;
        }

        /// <summary>
        /// Where in the flat list a stage's own index lands once the earlier stages' remarks are ahead of it.
        /// </summary>
        public static int InsertIndex(int[] counts, RemarkStage stage, int indexInStage)
        {
            int before = 0;
            for (int i = 0; i < (int)stage && i < counts.Length; i++)
                before += counts[i];

            int own = (int)stage < counts.Length ? counts[(int)stage] : 0;
            return before + Math.Max(0, Math.Min(indexInStage, own));
        }

        /// <summary>
        /// Fixes in the order the remark shows them: the edits first, then the quick fixes, then the links that open something.
        /// </summary>
        private static readonly FixActions[] Order = new[]
        {
            FixActions.Purpose, FixActions.Name, FixActions.Value,
            FixActions.PurposeByMatrix,
            FixActions.Split, FixActions.MultiLevel,
            FixActions.AddToApartment, FixActions.AddToMatrix, FixActions.ClassifyRow,
            FixActions.CreateParams, FixActions.EnableTables, FixActions.NewTable,
            FixActions.OpenTable, FixActions.OpenMatrix, FixActions.OpenEditor, FixActions.OpenParams, FixActions.OpenCheck
        };

        /// <summary>Fixes a flags value asks for, in display order, with at most one editor.</summary>
        public static List<FixActions> Fixes(FixActions actions)
        {
            List<FixActions> fixes = Order.Where(a => (actions & a) == a).ToList();

            List<FixActions> editors = fixes.Where(a => (Editors & a) == a).ToList();
            // Only the first editor in Order is kept: a row hosts one editor.
            for (int i = 1; i < editors.Count; i++)
                fixes.Remove(editors[i]);

            foreach (FixActions candidate in (FixActions[])Enum.GetValues(typeof(FixActions)))
            {
                if (candidate == FixActions.None) continue;
                if ((Icons & candidate) == candidate) continue;
                // Editors dropped above are not brought back by the catch-all loop.
                if (fixes.Contains(candidate) || editors.Contains(candidate)) continue;
                if ((actions & candidate) == candidate) fixes.Add(candidate);
            }

            return fixes;
        }

        /// <summary>
        /// Shows the nearest fixes on the row and the rest behind <b>Ещё</b>.
        /// </summary>
        public static void Split<T>(IList<T> fixes, out List<T> buttons, out List<T> more)
        {
            buttons = new List<T>();
            more = new List<T>();
            if (fixes == null)
                return;

            if (fixes.Count <= MaxButtons)
            {
                buttons.AddRange(fixes);
                return;
            }

            buttons.AddRange(fixes.Take(1));
            more.AddRange(fixes.Skip(1));
        }

        /// <summary>Text of the numbering remark; empty when there is nothing to say.</summary>
        public static string NumberingText(bool conflict, string reason, bool doorMissing, string prefixRemark, bool lockedSkipped)
        {
            // A conflict reason replaces every other note.
            if (conflict)
                return (reason ?? string.Empty).Trim();

            List<string> bits = new List<string>();

            if (doorMissing)
                bits.Add("входная дверь не найдена");

            if (!string.IsNullOrWhiteSpace(prefixRemark))
                bits.Add(prefixRemark.Trim());

            if (lockedSkipped)
                bits.Add(QuickFixRules.NumberingLockedNote(true));

            return string.Join("; ", bits);
        }

        /// <summary>Text of one remark, trimmed and starting with a capital letter.</summary>
        public static string Sentence(string text)
        {
            string value = (text ?? string.Empty).Trim();
            if (value.Length == 0)
                return value;

            // Only the first char is raised, so the rest of the text keeps its case.
            return char.ToUpperInvariant(value[0]) + value.Substring(1);
        }

        /// <summary>Builds the calculation stage's <see cref="StageFacts"/>.</summary>
        public static StageFacts CalcFacts(int rows, int remarks, int done, bool listStale, int staleApartments)
        {
            return new StageFacts
            {
                Ran = rows > 0,
                Remarks = remarks,
                Apartments = done,
                Stale = listStale || staleApartments > 0,
                StaleCount = staleApartments
            };
        }

        /// <summary>Word and tone a stage's chip shows.</summary>
        public static StageBadge Badge(RemarkStage stage, StageFacts facts)
        {
            facts = facts ?? new StageFacts();

            if (!facts.Ran)
            {
                // The word's ending follows the stage name's gender: Сбор and Расчёт are
                // masculine, the others feminine.
                return new StageBadge(stage == RemarkStage.Assembly || stage == RemarkStage.Calc
                    ? "не запускался"
                    : "не запускалась", StageTone.Idle);
            }

            switch (stage)
            {
                case RemarkStage.Check:
                    if (facts.Remarks <= 0)
                        return new StageBadge("чисто", StageTone.Ok);
                    return new StageBadge(Plural(facts.Remarks, "замечание", "замечания", "замечаний"), StageTone.Warn);

                case RemarkStage.Assembly:
                    if (facts.Stale)
                        return new StageBadge("устарел", StageTone.Warn);
                    if (facts.Remarks > 0)
                        return new StageBadge(Plural(facts.Remarks, "замечание", "замечания", "замечаний"), StageTone.Warn);
                    return new StageBadge(Plural(facts.Apartments, "квартира", "квартиры", "квартир"), StageTone.Ok);

                case RemarkStage.Calc:
                    if (facts.Stale)
                        return new StageBadge(facts.StaleCount > 0 ? "устарело " + facts.StaleCount : "устарел", StageTone.Warn);
                    if (facts.Remarks > 0)
                        return new StageBadge("не посчитано " + facts.Remarks, StageTone.Warn);
                    // No plural form here: the chip shows the bare number, as in "12 ок".
                    return new StageBadge(facts.Apartments + " ок", StageTone.Ok);

                case RemarkStage.Numbering:
                    if (facts.Stale)
                        return new StageBadge("план устарел", StageTone.Warn);
                    if (facts.Remarks > 0)
                        return new StageBadge(Plural(facts.Remarks, "замечание", "замечания", "замечаний"), StageTone.Warn);
                    return new StageBadge("план готов", StageTone.Ok);

                case RemarkStage.Classify:
                    if (facts.Stale)
                        return new StageBadge("устарела", StageTone.Warn);
                    // Every remark is a room no condition matched.
                    if (facts.Remarks > 0 && facts.Remarks == facts.Unmatched)
                        return new StageBadge(facts.Remarks + " без условия", StageTone.Warn);
                    if (facts.Remarks > 0)
                        return new StageBadge(Plural(facts.Remarks, "замечание", "замечания", "замечаний"), StageTone.Warn);
                    return new StageBadge("ок", StageTone.Ok);
            }

            return new StageBadge(string.Empty, StageTone.Idle);
        }

        /// <summary>Word after a number: <c>1 замечание</c>, <c>2 замечания</c>, <c>5 замечаний</c>, <c>11 замечаний</c>.</summary>
        public static string Plural(int count, string one, string few, string many)
        {
            // Example: 111 gives n = 11, so "замечаний". 21 gives last = 1, so "замечание". 1003
            // gives n = 3, so "замечания". Negative counts take the form of their absolute value.
            int n = Math.Abs(count) % 100;
            int last = n % 10;

            string word = n >= 11 && n <= 14 ? many
                : last == 1 ? one
                : last >= 2 && last <= 4 ? few
                : many;

            return count + " " + word;
        }
    }
}
