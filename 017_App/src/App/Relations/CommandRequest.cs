/*
 * Turns action codes into model operations and drives a filter dialog over opening records.
 * FilterViewModel is built from the records and a saved FilterSet. It turns each usable saved rule
 * into a FilterRow and counts the ones it cannot show. Every edit runs Recount: adding, removing
 * or clearing rows, switching the mode or the match, or a row calling Refresh. Recount rebuilds
 * the problem text, the count and effect lines and the found list from the current Result.
 * Bindings learn of changes through PropertyChanged, and commands are re-queried after each
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using App.Model;
using AlraDex.Core.Views;
using Strings;

namespace App.Relations
{
    //Maps an action value to the model operation it stands for.
    public static class ActionParser
    {
        /// <summary>
        /// Codes are compared with string equality in a fixed order; any code that matches none of
        /// the four, null included, yields Search.
        /// </summary>
        public static ModelOperation ParseAction(string code)
        {
            if (code == StringTable.GetString87())
            {
                return ModelOperation.Cubes;
            }
            if (code == StringTable.GetString250())
            {
                return ModelOperation.Merge;
            }
            if (code == StringTable.GetString252())
            {
                return ModelOperation.Cut;
            }
            if (code == StringTable.GetString251())
            {
                return ModelOperation.None;
            }
            return ModelOperation.Search;
        }
    }

    //The view-model of the filter dialog: the rule lines, the mode, the
    //count, the problems. Revit opens nothing here.
    public sealed class FilterViewModel : INotifyPropertyChanged
    {
        //Cap on the number of the found lines; the rest goes into the tail
        //of the same list as one summary line.
        public const int ListLimit = 300;

        /// <summary>
        /// Built once in the constructor from FieldCatalog.All; Field looks entries up here, so a
        /// saved rule whose field is not in this list is dropped.
        /// </summary>
        private readonly List<LabeledValue<ElementField>> _fields;
        /// <summary>
        /// Set from Modes and Matches in the constructor; the setters compare by reference, so
        /// assigning the current entry again does nothing.
        /// </summary>
        private LabeledValue<bool> _mode;
        private LabeledValue<bool> _match;
        private string _foundText = string.Empty;
        private string _effectText = string.Empty;
        private string _problemText = string.Empty;

        public FilterViewModel(
            IList<OpeningRecord> items, FilterSet current)
        {
            // A null list is replaced by an empty one so Recount can read Infos.Count without a
            // check.
            Infos = items ?? new List<OpeningRecord>();
            _fields = FieldCatalog.All
                .Select(value => new LabeledValue<ElementField>(value, FieldCatalog.GetFieldLabel(value)))
                .ToList();
            Modes = new[]
            {
                new LabeledValue<bool>(false, StringTable.GetString539()),
                new LabeledValue<bool>(true, StringTable.GetString540()),
            };
            Matches = new[]
            {
                new LabeledValue<bool>(true, StringTable.GetString541()),
                new LabeledValue<bool>(false, StringTable.GetString542()),
            };
            // A missing filter becomes a default FilterSet; First cannot fail below because Modes
            // and Matches each hold both true and false.
            current = current ?? new FilterSet();
            _mode = Modes.First(x => x.Value == current.OnlyFound);
            _match = Matches.First(x => x.Value == current.MatchAll);
            Rules = new ObservableCollection<FilterRow>();
            // The field list must exist before this loop, since rules are checked against it; null
            // rules and unknown fields only raise Dropped, so one bad saved line does not discard
            // the rest.
            foreach (var rule in current.Rules ?? new List<FilterRule>())
            {
                if (rule == null || Field(rule.Field) == null)
                {
                    Dropped++;
                    continue;
                }
                Rules.Add(new FilterRow(this, rule));
            }
            AddCommand = new UiCommand(_ => AddRule(), null);
            // Clear is offered only while rows exist; the Refresh after clearing makes the command
            // re-query this condition.
            ClearCommand = new UiCommand(_ => { Rules.Clear(); Refresh(); },
                _ => Rules.Count > 0);
            // Subscribed after the saved rows are loaded, so the initial adds raise nothing;
            // afterwards every add, remove or clear raises two property notifications.
            Rules.CollectionChanged += (s, e) =>
            {
                Raise(StringTable.GetCachedString945());
                Raise(StringTable.GetCachedString946());
            };
            // Runs last, once Infos, the selections and the rows are all in place, so the first
            // view already shows counts and problems.
            Recount();
        }

        public IList<OpeningRecord> Infos { get; }

        //The filter field list for a rule row.
        public IReadOnlyList<LabeledValue<ElementField>> Fields
        {
            get { return _fields; }
        }

        //The variants of the filter mode and of the operation match.
        public IReadOnlyList<LabeledValue<bool>> Modes { get; }
        public IReadOnlyList<LabeledValue<bool>> Matches { get; }

        public ObservableCollection<FilterRow> Rules { get; }

        //Lines with the found records, grouped by their line.
        public ObservableCollection<string> Found { get; } = new ObservableCollection<string>();

        public ICommand AddCommand { get; }
        public ICommand ClearCommand { get; }

        //Are there any filter lines at all.
        public bool HasRules
        {
            get { return Rules.Count > 0; }
        }

        public bool NoRules
        {
            get { return Rules.Count == 0; }
        }

        public LabeledValue<bool> Mode
        {
            get { return _mode; }
            set
            {
                // Null and the same entry are ignored, so rebinding does not trigger an extra
                // recount.
                if (value == null || value == _mode)
                {
                    return;
                }
                _mode = value;
                Raise(StringTable.GetString543());
                Refresh();
            }
        }

        public LabeledValue<bool> Match
        {
            get { return _match; }
            set
            {
                if (value == null || value == _match)
                {
                    return;
                }
                _match = value;
                Raise(StringTable.GetString544());
                Refresh();
            }
        }

        //The found count line.
        public string FoundText
        {
            get { return _foundText; }
            // Only Recount sets these texts; each assignment notifies the view even when the text
            // is unchanged.
            private set { _foundText = value; Raise(StringTable.GetString545()); }
        }

        //The effect line of the filter.
        public string EffectText
        {
            get { return _effectText; }
            private set { _effectText = value; Raise(StringTable.GetString546()); }
        }

        //The problem lines; the block is hidden while the text is empty.
        public string ProblemText
        {
            get { return _problemText; }
            // A second notification is raised with the first; HasProblem reads this text and has
            // no setter of its own.
            private set
            {
                _problemText = value;
                Raise(StringTable.GetString547());
                Raise(StringTable.GetString548());
            }
        }

        public bool HasProblem
        {
            get { return _problemText.Length > 0; }
        }

        //The field entry by its value; null when this build no longer has one.
        public LabeledValue<ElementField> Field(ElementField field)
        {
            return _fields.FirstOrDefault(x => x.Value == field);
        }

        //The number of the saved lines the field list no longer knows.
        public int Dropped { get; }

        //The filter exactly as the panel now shows it.
        public FilterSet Result
        {
            // A new FilterSet with a new rule list is built on each read from the current
            // selections and rows.
            get
            {
                return new FilterSet
                {
                    OnlyFound = _mode.Value,
                    MatchAll = _match.Value,
                    Rules = Rules.Select(x => x.ToClause()).ToList(),
                };
            }
        }

        //The new filter line with the Type field and the Contains operation.
        private void AddRule()
        {
            Rules.Add(new FilterRow(this,
                new FilterRule
                {
                    Field = ElementField.Type,
                    Op = FilterOperator.Contains,
                }));
            Refresh();
        }

        internal void Remove(FilterRow row)
        {
            // Called from a row; Refresh follows so the counts and the Clear command reflect the
            // removal.
            Rules.Remove(row);
            Refresh();
        }

        //A rule row has changed - take the counts again.
        internal void Refresh()
        {
            Recount();
            // Asks WPF to re-evaluate CanExecute, which ClearCommand needs once the row count
            // changes.
            CommandManager.InvalidateRequerySuggested();
        }

        //Recomputes the problem lines, the counts and the found list.
        private void Recount()
        {
            // Result is taken once so every count below uses the same filter.
            var filter = Result;
            var total = Infos.Count;
            // Problems are numbered by row position from 1: if rows 1 and 3 report a problem, the
            // entries carry 1 and 3 and row 2 is skipped.
            var issues = Rules
                .Select((x, i) => new { Problem = x.Problem, Number = i + 1 })
                .Where(x => x.Problem != null)
                .Select(x => StringTable.GetCachedString944() + x.Number + StringTable.GetString20() + x.Problem)
                .ToList();
            // The dropped-lines note goes first, ahead of the per-row problems.
            if (Dropped > 0)
            {
                issues.Insert(0,
                    StringTable.GetString549() + Dropped.ToString(CultureInfo.InvariantCulture) + StringTable.GetString550());
            }
            ProblemText = string.Join(StringTable.GetString123(), issues);
            // Cleared before the early returns, so an empty model or an inactive filter shows no
            // stale lines.
            Found.Clear();
            if (total == 0)
            {
                FoundText = StringTable.GetString551();
                EffectText = StringTable.GetString552();
                return;
            }
            if (!filter.IsActive)
            {
                FoundText = StringTable.GetString553() + total + StringTable.GetString132();
                EffectText = StringTable.GetString554();
                return;
            }
            var fits = Infos.Where(filter.MatchesRules).ToList();
            FoundText = StringTable.GetString555() + fits.Count +
                        StringTable.GetString149() + total + StringTable.GetString132();
            // With 10 records and 4 matches: when OnlyFound is set, affected is 4 and open 6;
            // otherwise affected is 6 and open 4.
            var affected = filter.OnlyFound ? fits.Count : total - fits.Count;
            var open = total - affected;
            EffectText = filter.OnlyFound
                ? StringTable.GetString558() +
                  affected + StringTable.GetString559() + open + StringTable.GetString132()
                : StringTable.GetString556() +
                  open + StringTable.GetString557() + affected + StringTable.GetString132();
            // Groups keep the order in which each Line first appears in Infos, and lines are
            // compared ordinally, so case variants stay separate.
            var counts = fits.GroupBy(x => x.Line, StringComparer.Ordinal)
                .Select(g => new { Line = g.Key, Count = g.Count() })
                .ToList();
            foreach (var item in counts.Take(ListLimit))
            {
                Found.Add(item.Count > 1
                    ? item.Line + StringTable.GetString560() + item.Count.ToString(CultureInfo.InvariantCulture)
                    : item.Line);
            }
            // With 305 groups the first 300 are listed and one more entry reports the 5 remaining
            // groups and the total records in them.
            if (counts.Count > ListLimit)
            {
                var rest = counts.Skip(ListLimit).ToList();
                Found.Add(StringTable.GetString561() + rest.Count +
                          StringTable.GetString562() + rest.Sum(x => x.Count));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Raise([CallerMemberName] string name = null)
        {
            // The handler is copied first so an unsubscribe between the check and the call cannot
            // make it null.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
