/*
 * Turns per-stage remark data into the texts, counts and badges that a remark panel shows for the
 * five stages listed in Stages. Stage values double as array indexes, so CountPerStage,
 * CountUpToStage and StageNumber all rely on each stage's integer value equalling its position in
 * Stages. StageStatus builds each stage's badge from an EmptyBadge made by CreateStageCounts, and
 * uses PluralizeCount for counted words. ExpandActions and SplitFirstRest turn an action flag set
 * into an ordered list of buttons, then cut that list to fit MaxButtons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ApartmentCalc;
using AlraDex.Apartments.Services;

namespace ApartmentImport
{
    public static class RemarkReporting
    {
        /// <summary>
        /// SplitFirstRest shows at most this many items, and only when the whole list fits.
        /// </summary>
        public const int MaxButtons = 2;
        public const string MoreText = "Ещё";
        public const string AllText = "Все";
        public const string NotRunText = "Нажмите «Проверить»: замечания появятся здесь";
        public const string CleanText = "Замечаний нет";
        /// <summary>
        /// Holds the same three flags that HasEditFlags tests for.
        /// </summary>
        public const EditorAction Editors = EditorAction.Purpose | EditorAction.Name | EditorAction.Value;
        public const EditorAction Icons = EditorAction.Show | EditorAction.Delete;

        /// <summary>
        /// The Count of this list sizes the array in CountPerStage.
        /// </summary>
        public static readonly IReadOnlyList<RemarkStage> Stages = new List<RemarkStage>
        {
            RemarkStage.Check, RemarkStage.Assembly, RemarkStage.Calc,
            RemarkStage.Numbering, RemarkStage.Classify
        };

        /// <summary>
        /// Sets the order in which ExpandActions emits the flags it knows about. Flags set in the
        /// input but missing here are appended after these.
        /// </summary>
        private static readonly EditorAction[] Order =
        {
            EditorAction.Purpose, EditorAction.Name, EditorAction.Value,
            EditorAction.PurposeByMatrix, EditorAction.Split, EditorAction.MultiLevel,
            EditorAction.AddToApartment, EditorAction.AddToMatrix, EditorAction.ClassifyRow,
            EditorAction.CreateParams, EditorAction.EnableTables, EditorAction.NewTable,
            EditorAction.OpenTable, EditorAction.OpenMatrix, EditorAction.OpenEditor, EditorAction.OpenParams,
            EditorAction.OpenCheck
        };

        public static string StageHeading(RemarkStage stage)
        {
            return LocalizedText.Messages.IntroWord() + StageName(stage) + LocalizedText.Messages.CloseSquote();
        }

        public static string StageName(RemarkStage stage)
        {
            switch (stage)
            {
                case RemarkStage.Check: return LocalizedText.Messages.CheckDictGenitive();
                case RemarkStage.Assembly: return LocalizedText.Messages.PartitionStage();
                case RemarkStage.Calc: return LocalizedText.Messages.CalcStageGenitive();
                case RemarkStage.Numbering: return LocalizedText.Messages.NumberingGenitive();
                case RemarkStage.Classify: return LocalizedText.Messages.ClassifyWord();
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Gives a one-based display number, so a stage with value 0 shows as 1.
        /// </summary>
        public static int StageNumber(RemarkStage stage)
        {
            return (int)stage + 1;
        }

        /// <summary>
        /// Negative apartment counts are shown as 0. A null stage means a filtered view, so the
        /// label uses the filtered-matches text instead of a stage name.
        /// </summary>
        public static string CountLabel(RemarkStage? stage, int apartments)
        {
            return (stage.HasValue ? StageName(stage.Value) : LocalizedText.Messages.FilteredMatches())
                + LocalizedText.Messages.NbspChar() + Math.Max(0, apartments);
        }

        /// <summary>
        /// Values outside the array's range are skipped rather than throwing. A null sequence gives
        /// all zeros.
        /// </summary>
        public static int[] CountPerStage(IEnumerable<RemarkStage> remarks)
        {
            var counts = new int[Stages.Count];
            foreach (var s in remarks ?? Enumerable.Empty<RemarkStage>())
            {
                int i = (int)s;
                if (i >= 0 && i < counts.Length) counts[i]++;
            }
            return counts;
        }

        /// <summary>
        /// A null filter matches every stage.
        /// </summary>
        public static bool MatchesFilter(RemarkStage stage, RemarkStage? filter)
        {
            return !filter.HasValue || filter.Value == stage;
        }

        /// <summary>
        /// Adds up all earlier stages, then adds this stage's own count, capped at filteredCount
        /// and never below zero. For counts {2,3,1,0,4} and a stage whose value is 2, the offset is
        /// 2+3=5. With filteredCount 3 the own part is min(3,1)=1, so the result is 6.
        /// </summary>
        public static int CountUpToStage(int[] counts, RemarkStage stage, int filteredCount)
        {
            int offset = 0;
            for (int i = 0; i < (int)stage && i < counts.Length; i++) offset += counts[i];
            int idx = (int)stage;
            int own = idx < counts.Length ? counts[idx] : 0;
            return offset + Math.Max(0, Math.Min(filteredCount, own));
        }

        public static List<EditorAction> ExpandActions(EditorAction actions)
        {
            // Keeps each flag from Order that is fully set in actions, in Order's sequence.
            var kept = Order.Where(a => (actions & a) == a).ToList();

            // Collects the kept flags whose bits all lie within mask 8212. Only the first of
            // these, by Order, survives the loop below, because kept.Remove drops the first match
            // of each later one.
            var fixesLeft = kept.Where(a => (8212 & (int)a) == (int)a).ToList();
            for (int i = 1; i < fixesLeft.Count; i++) kept.Remove(fixesLeft[i]);

            // Appends any other set flags that Order lacks, in the sequence Enum.GetValues returns
            // them. Zero and values lying wholly within mask 3 are skipped. So are flags listed in
            // fixesLeft, which stops the removed ones from coming back.
            foreach (EditorAction a in Enum.GetValues(typeof(EditorAction)))
            {
                if ((int)a == 0 || (3 & (int)a) == (int)a) continue;
                if (kept.Contains(a) || fixesLeft.Contains(a)) continue;
                if ((actions & a) == a) kept.Add(a);
            }
            return kept;
        }

        public static bool HasEditFlags(EditorAction parts)
        {
            return (parts & (EditorAction.Purpose | EditorAction.Name | EditorAction.Value)) != 0;
        }

        /// <summary>
        /// With three or more parts, only MaxButtons-1 items stay visible and the rest go to
        /// overflow. For example, three parts give one visible item and two in overflow. Two or
        /// fewer parts are all visible. Null input gives two empty lists.
        /// </summary>
        public static void SplitFirstRest<T>(IList<T> parts, out List<T> visible, out List<T> overflow)
        {
            visible = new List<T>();
            overflow = new List<T>();
            if (parts == null) return;
            if (parts.Count <= MaxButtons)
            {
                visible.AddRange(parts);
                return;
            }
            visible.AddRange(parts.Take(MaxButtons - 1));
            overflow.AddRange(parts.Skip(MaxButtons - 1));
        }

        /// <summary>
        /// When on is true, only the trimmed yes text is returned and the other flags are ignored.
        /// Otherwise the selected pieces are joined with the list separator. If none are selected,
        /// the result is an empty string.
        /// </summary>
        public static string JoinRemarkParts(bool on, string yes, bool withSplit, string splitText, bool withMulti)
        {
            if (on) return (yes ?? string.Empty).Trim();
            var parts = new List<string>();
            if (withSplit) parts.Add(LocalizedText.Messages.PossiblySplit());
            if (!string.IsNullOrWhiteSpace(splitText)) parts.Add(splitText.Trim());
            if (withMulti) parts.Add(ProblemActionFactory.MultiText(true));
            return string.Join(LocalizedText.Messages.DisplayList(), parts);
        }

        public static string CapitalizeFirst(string text)
        {
            // Trims first, so the capitalised letter is the first non-blank character. Empty or
            // null input returns an empty string.
            var t = (text ?? string.Empty).Trim();
            return t.Length == 0 ? t : char.ToUpperInvariant(t[0]) + t.Substring(1);
        }

        /// <summary>
        /// Stale is also set whenever staleCount is positive, even if the stale flag is false.
        /// </summary>
        public static EmptyBadge CreateStageCounts(int runCount, int remarks, int apartments, bool stale, int staleCount)
        {
            return new EmptyBadge
            {
                Ran = runCount > 0,
                Remarks = remarks,
                Apartments = apartments,
                Stale = stale || staleCount > 0,
                StaleCount = staleCount
            };
        }

        /// <summary>
        /// A null input is replaced with a fresh EmptyBadge. When nothing has run yet, every stage
        /// gets an Idle badge, and Assembly and Calc use a run-to-count text instead of the plain
        /// not-run text. For stages that have run, a stale state outranks remarks, and remarks
        /// outrank the Ok badge. The Check stage never looks at Stale.
        /// </summary>
        public static RemarkBadge StageStatus(RemarkStage stage, EmptyBadge r)
        {
            r = r ?? new EmptyBadge();
            if (!r.Ran)
                return new RemarkBadge(
                    stage == RemarkStage.Assembly || stage == RemarkStage.Calc
                        ? LocalizedText.Messages.RunToCount()
                        : LocalizedText.Messages.NotRun(),
                    StageTone.Idle);

            switch (stage)
            {
                case RemarkStage.Check:
                    return r.Remarks > 0
                        ? new RemarkBadge(PluralizeCount(r.Remarks, LocalizedText.Messages.RemarkOne(), LocalizedText.Messages.RemarkFew(), LocalizedText.Messages.RemarkMany()), StageTone.Warn)
                        : new RemarkBadge(LocalizedText.Messages.NoRemarks(), StageTone.Ok);

                case RemarkStage.Assembly:
                    if (r.Stale)
                        return new RemarkBadge(LocalizedText.Messages.Stale(), StageTone.Warn);
                    return r.Remarks > 0
                        ? new RemarkBadge(PluralizeCount(r.Remarks, LocalizedText.Messages.RemarkOne(), LocalizedText.Messages.RemarkFew(), LocalizedText.Messages.RemarkMany()), StageTone.Warn)
                        : new RemarkBadge(PluralizeCount(r.Apartments, LocalizedText.Messages.FlatOne(), LocalizedText.Messages.FlatFew(), LocalizedText.Messages.FlatMany()), StageTone.Ok);

                case RemarkStage.Calc:
                    if (r.Stale)
                        return new RemarkBadge(r.StaleCount > 0
                            ? LocalizedText.Messages.Outdated() + r.StaleCount
                            : LocalizedText.Messages.Stale(), StageTone.Warn);
                    if (r.Remarks > 0)
                        return new RemarkBadge(LocalizedText.Messages.Errors() + r.Remarks, StageTone.Warn);
                    return new RemarkBadge(r.Apartments + LocalizedText.Messages.ParamsWritten(), StageTone.Ok);

                case RemarkStage.Numbering:
                    if (r.Stale)
                        return new RemarkBadge(LocalizedText.Messages.NumberingStale(), StageTone.Warn);
                    if (r.Remarks > 0)
                        return new RemarkBadge(PluralizeCount(r.Remarks, LocalizedText.Messages.RemarkOne(), LocalizedText.Messages.RemarkFew(), LocalizedText.Messages.RemarkMany()), StageTone.Warn);
                    return new RemarkBadge(LocalizedText.Messages.NoSuspicious(), StageTone.Ok);

                case RemarkStage.Classify:
                    if (r.Stale)
                        return new RemarkBadge(LocalizedText.Messages.DictNotApplied(), StageTone.Warn);
                    // When every remark is an unmatched one, the badge shows the count followed by
                    // the pending text instead of a pluralised word.
                    if (r.Remarks > 0 && r.Remarks == r.Unmatched)
                        return new RemarkBadge(r.Remarks + LocalizedText.Messages.DeptPending(), StageTone.Warn);
                    if (r.Remarks > 0)
                        return new RemarkBadge(PluralizeCount(r.Remarks, LocalizedText.Messages.RemarkOne(), LocalizedText.Messages.RemarkFew(), LocalizedText.Messages.RemarkMany()), StageTone.Warn);
                    return new RemarkBadge(LocalizedText.Messages.AllMatched(), StageTone.Ok);

                default:
                    return new RemarkBadge(string.Empty, StageTone.Idle);
            }
        }

        /// <summary>
        /// Uses the three-form plural rule of Russian. Endings 11–14 take many, a last digit of 1
        /// takes one, 2–4 takes few, and anything else takes many. So 1 gives one, 3 gives few, 12
        /// gives many, 21 gives one and 111 gives many. Negative numbers pick the word from their
        /// absolute value but keep their sign in the output.
        /// </summary>
        public static string PluralizeCount(int n, string one, string few, string many)
        {
            int mod100 = Math.Abs(n) % 100;
            int mod10 = mod100 % 10;
            string word = mod100 >= 11 && mod100 <= 14 ? many
                        : mod10 == 1 ? one
                        : mod10 >= 2 && mod10 <= 4 ? few
                        : many;
            return n + LocalizedText.Messages.NbspChar() + word;
        }
    }
}
