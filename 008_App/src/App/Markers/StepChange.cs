using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;

namespace App.Markers
{
    /// <summary>
    /// The change planned for one parameter: its target kind, group, varies mode and
    /// categories, with the categories added and removed against its current state.
    /// A parameter that resolves to no categories gets a Problem and is not counted
    /// as a change.
    /// </summary>
    public sealed class StepChange
    {
        public ParameterRecord Param { get; set; }
        public bool Instance { get; set; }
        public string Group { get; set; }
        public bool? Varies { get; set; }

        public HashSet<long> Categories { get; set; } = new HashSet<long>();
        public List<long> Added { get; } = new List<long>();
        public List<long> Removed { get; } = new List<long>();

        //Categories taken off because the target is a type binding, which cannot hold them.
        public List<long> NoTypes { get; } = new List<long>();

        public bool KindChanged => Param != null && Param.Instance != Instance;
        public bool GroupChanged => Param != null && string.Compare(Param.Group ?? string.Empty, Group ?? string.Empty, StringComparison.Ordinal) != 0;
        /// <summary>
        /// A null target Varies (type target or mixed state) never counts as a change.
        /// </summary>
        public bool VariesChanged => Varies != null && Param != null && Param.Varies != Varies;

        //Any change to the binding itself (kind, categories) — drives the rebind path.
        public bool Rebind => KindChanged || Added.Count > 0 || Removed.Count > 0;
        /// <summary>
        /// A step with a Problem is never counted as a change, even when its kind or group differs.
        /// </summary>
        public bool Changes => Problem == null && (Rebind || GroupChanged || VariesChanged);

        //Why this parameter cannot produce a working binding, if it cannot; null means
        //the parameter is fine.
        public string Problem { get; set; }
    }

    /// <summary>
    /// Результат "ОК" + сравнение с проектом, плюс расчёты для страницы.
    /// </summary>
    public sealed class ChangePlan
    {
        /// <summary>
        /// Builds one step per non-null parameter, in input order. A null list or state gives an
        /// empty plan.
        /// </summary>
        public static ChangePlan Build(IList<ParameterRecord> parameters, StateSummary state, ISet<long> instanceOnlyCategories = null)
        {
            ChangePlan plan = new ChangePlan();
            if (parameters == null || state == null)
            {
                return plan;
            }

            foreach (ParameterRecord item in parameters.Where(p => p != null))
            {
                ParameterRecord param = item;
                // A null Instance or Group in the state means mixed, so each parameter keeps its
                // own value.
                StepChange step = new StepChange
                {
                    Param = param,
                    Instance = state.Instance ?? param.Instance,
                    Group = state.Group ?? param.Group ?? string.Empty
                };

                HashSet<long> categories = new HashSet<long>(param.Categories);
                // True entries force a category on and false entries take it off. Categories
                // missing from the state keep each parameter's own setting.
                foreach (KeyValuePair<long, bool> kv in state.Categories)
                {
                    if (kv.Value)
                    {
                        categories.Add(kv.Key);
                    }
                    else
                    {
                        categories.Remove(kv.Key);
                    }
                }
                //A type binding cannot hold these categories; they are carried off it.
                if (!step.Instance && instanceOnlyCategories != null)
                {
                    // ToList copies the matches first, so the set is not modified while it is
                    // enumerated.
                    foreach (long cat in categories.Where(instanceOnlyCategories.Contains).ToList())
                    {
                        categories.Remove(cat);
                        step.NoTypes.Add(cat);
                    }
                }
                step.Categories = categories;
                // Added and Removed are sorted by id, so their order does not depend on set order.
                step.Added.AddRange(categories.Where(id => !param.Categories.Contains(id)).OrderBy(id => id));
                step.Removed.AddRange(param.Categories.Where(id => !categories.Contains(id)).OrderBy(id => id));
                // Type targets get null here, so VariesChanged stays false for them.
                step.Varies = step.Instance ? state.Varies : (bool?)null;

                // The step is still added, so ProblemMessages can list it.
                if (categories.Count == 0)
                {
                    step.Problem = StringTable.GetText99() + param.Name + StringTable.GetText100();
                }

                plan.Steps.Add(step);
            }

            return plan;
        }

        public int Changing => Steps.Count(s => s.Changes);
        public int KindChanging => Steps.Count(s => s.Changes && s.KindChanged);
        /// <summary>
        /// Removals on kind-changing steps are left out; those steps are reported through
        /// KindChanging instead.
        /// </summary>
        public int RemovedPairs => Steps.Where(s => s.Changes && !s.KindChanged).Sum(s => s.Removed.Count);
        public int VariesOff => Steps.Count(s => s.Changes && s.VariesChanged && s.Varies == false);

        //Warnings about the rebinds, or null if there are none.
        public string Summarize()
        {
            List<string> lines = new List<string>();

            if (KindChanging > 0)
            {
                // The few and many forms share one text here.
                lines.Add(StringTable.GetText101() + KindChanging + StringTable.GetText7() +
                    Plural.PluralForm(KindChanging, StringTable.GetText9(), StringTable.GetText10(), StringTable.GetText10()) + StringTable.GetText102());
            }
            if (RemovedPairs > 0)
            {
                lines.Add(StringTable.GetText103() + RemovedPairs + StringTable.GetText104());
            }
            if (VariesOff > 0)
            {
                lines.Add(StringTable.GetText105() + VariesOff + StringTable.GetText7() +
                    Plural.PluralForm(VariesOff, StringTable.GetText9(), StringTable.GetText10(), StringTable.GetText10()) + StringTable.GetText106());
            }

            // Null when there is nothing to warn about.
            if (lines.Count == 0)
            {
                return null;
            }

            return string.Join(Environment.NewLine, lines);
        }

        //The problems of the steps, one per line, or null if there are none.
        public string ProblemMessages()
        {
            List<string> lines = Steps.Where(s => s.Problem != null).Select(s => s.Problem).ToList();
            if (lines.Count == 0)
            {
                return null;
            }

            return string.Join(Environment.NewLine, lines);
        }

        public List<StepChange> Steps { get; } = new List<StepChange>();
    }
}
