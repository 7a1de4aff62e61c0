/*
 * Maintains the finish-rule table, turns the form fields into a build request, runs the build, and
 * converts settings and rules to and from preset text. It also holds the toast and property-change
 * plumbing used by the other partial files. Rules are RuleRow wrappers around RuleDto, and the row
 * flagged IsDefault serves as a template for new rows and cannot be removed. Build reloads the
 * finish index before and after calling the catalog, so rows are always described against the
 * finish elements currently in the model. Each method that changes Rules ends with
 * RowCheckChanged, so bound counts and command states follow.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB.Architecture;
using Resources;
using AlraDex.Core.Views;

namespace RoomFinishes
{
    public partial class RoomFinishViewModel
    {
        /// <summary>
        /// Each row receives the live type-name collections that RefreshCatalog refills, so all
        /// rows' pickers share the same lists.
        /// </summary>
        private RuleRow NewRule(RuleDto rule)
        {
            return new RuleRow(rule, WallTypes, FloorTypes, CeilingTypes);
        }

        private void AddRule()
        {
            // A new rule starts with a fixed key and copies all five settings, base height
            // included, from the default row if there is one. Otherwise it keeps RuleDto's initial
            // values.
            var rule = new RuleDto { Key = StringTable.GetString184() };
            RuleRow template = Rules.FirstOrDefault(r => r.IsDefault);
            if (template != null)
            {
                rule.WallType = template.Rule.WallType;
                rule.FloorType = template.Rule.FloorType;
                rule.CeilingType = template.Rule.CeilingType;
                rule.BaseType = template.Rule.BaseType;
                rule.BaseHeightMm = template.Rule.BaseHeightMm;
            }
            Rules.Add(NewRule(rule));
            RowCheckChanged();
        }

        private void RemoveRule(RuleRow item)
        {
            // The default row is protected, and a null from a mismatched command parameter is
            // ignored. This matches the can-execute predicate of RemoveRuleCommand.
            if (item == null || item.IsDefault) return;
            Rules.Remove(item);
            RowCheckChanged();
        }

        private void FillFromRooms()
        {
            // Dead rows are dropped first, so parameter values are read only from rooms still in
            // the model. The dropped rooms are logged in _told and reported in the toast below.
            RemoveDead();

            // Keys already present on a non-default rule are skipped using a current-culture,
            // case-insensitive match, so re-running adds only new values. For example, if the
            // values are "A-1" and "a-1", only the first gets a row. Unlike AddRule, the base
            // height is not copied from the template.
            List<string> keys = RoomQueries.GetParameterValues(RowRooms(), _keyParameter);
            int added = 0;
            foreach (string key in keys)
                if (!Rules.Any(r => !r.IsDefault && string.Equals(r.Rule.Key, key, StringComparison.CurrentCultureIgnoreCase)))
                {
                    RuleRow template = Rules.FirstOrDefault(r => r.IsDefault);
                    Rules.Add(NewRule(new RuleDto { Key = key, WallType = template != null ? template.Rule.WallType : string.Empty,
                        FloorType = template != null ? template.Rule.FloorType : string.Empty, CeilingType = template != null ? template.Rule.CeilingType : string.Empty,
                        BaseType = template != null ? template.Rule.BaseType : string.Empty }));
                    added++;
                }

            // The toast pairs a summary of untold losses with either the number of rules added or
            // a nothing-new message.
            Toast(Labels.ConcatParts(new[] { Labels.SummarizeList(_told.TakeUntold()), added > 0 ? StringTable.GetString186() + added : StringTable.GetString185() }));
            RowCheckChanged();
        }

        /// <summary>
        /// Parses the three numeric fields in order and stops at the first failure, returning null
        /// with the message in failure. On success it bundles every option and the RuleDto of each
        /// row into one request.
        /// </summary>
        private SettingsRequest Spec(out string failure)
        {
            double height, topOffset, floorOffset;
            if (!NumberParser.TryParseField(_wallHeight, StringTable.GetString187(), 0, out height, out failure)) return null;
            if (!NumberParser.TryParseField(_wallTopOffset, StringTable.GetString188(), 0, out topOffset, out failure)) return null;
            if (!NumberParser.TryParseField(_floorOffset, StringTable.GetString189(), 0, out floorOffset, out failure)) return null;

            return new SettingsRequest
            {
                Source = _source, KeyParameter = _keyParameter,
                MakeWalls = _makeWalls, MakeFloor = _makeFloor, MakeCeiling = _makeCeiling, MakeBase = _makeBase, WriteRoomParams = _writeRoomParams, Existing = _existingPolicy,
                WallHeightMm = height, WallTopOffsetMm = topOffset, FloorOffsetMm = floorOffset,
                Rules = Rules.Select(r => r.Rule).ToList(),
            };
        }

        private void Build()
        {
            // The number of dropped rows is used only to explain why nothing was built when no
            // rows remain.
            int dropped = RemoveDead();
            // The index is reloaded before building so that TypeCatalog.Build receives the current
            // finish elements per room through _finish.ByRoom.
            _finish.Load(RoomFinishStorage.GroupFinishElementsByRoom(_doc));
            List<Room> found = Rows.Where(r => r.IsChecked && r.CanBuild).Select(r => r.Room).ToList();
            if (found.Count == 0)
            {
                // When nothing was dropped and nothing is untold, the note is null and the
                // existing status text is kept.
                string note = WithUntold(dropped > 0 ? StringTable.GetString190() : null);
                if (note != null) StatusText = note;
                return;
            }

            string failure;
            SettingsRequest spec = Spec(out failure);
            if (spec == null)
            {
                TelretiaDialog.Message(OwnerWindow, failure, StringTable.GetString183());
                return;
            }

            // Refuses to build when every rule has all four type names blank. All returns true for
            // an empty list, so an empty rule list also ends here.
            if (spec.Rules.All(r => string.IsNullOrWhiteSpace(r.WallType) && string.IsNullOrWhiteSpace(r.FloorType)
                && string.IsNullOrWhiteSpace(r.CeilingType) && string.IsNullOrWhiteSpace(r.BaseType)))
            {
                TelretiaDialog.Message(OwnerWindow, StringTable.GetString191(), StringTable.GetString183());
                return;
            }
            BuildResult result = TypeCatalog.Build(_doc, found, spec, _finish.ByRoom);
            // The index is reloaded again so that the newly built elements are attached to their
            // rooms before Redescribe refreshes the rows.
            _finish.Load(RoomFinishStorage.GroupFinishElementsByRoom(_doc));
            Redescribe();

            StatusText = WithUntold(result.Summary);
            // Without failures a toast is enough. Otherwise a dialog lists the first ten failures
            // and, when there are more, how many are left. For example, 14 failures show 10 lines
            // plus a remainder of 4.
            if (result.Failures.Count == 0) { Toast(StatusText); return; }

            string message = StatusText + Environment.NewLine + Environment.NewLine + StringTable.GetString192() + result.Failures.Count
                + Environment.NewLine + string.Join(Environment.NewLine, result.Failures.Take(10));
            if (result.Failures.Count > 10) message += Environment.NewLine + StringTable.GetString193() + (result.Failures.Count - 10);
            TelretiaDialog.Message(OwnerWindow, message, StringTable.GetString183());
        }

        #region Пресеты

        /// <summary>
        /// Builds one "name + value" line per setting, adding numeric fields only when they
        /// normalise. Each rule becomes one line of six joined fields, with the base height
        /// formatted in the invariant culture so it reads back the same under any locale.
        /// </summary>
        private string ReadTune()
        {
            var lines = new List<string>
            {
                StringTable.GetString199() + _keyParameter,
                StringTable.GetString200() + _makeWalls, StringTable.GetString201() + _makeFloor,
                StringTable.GetString202() + _makeCeiling, StringTable.GetString203() + _makeBase, StringTable.GetString204() + _writeRoomParams, StringTable.GetString205() + _existingPolicy,
            };
            Add(lines, StringTable.GetString206(), _wallHeight);
            Add(lines, StringTable.GetString207(), _wallTopOffset);
            Add(lines, StringTable.GetString208(), _floorOffset);
            foreach (RuleRow item in Rules)
            {
                RuleDto rule = item.Rule;
                lines.Add(StringTable.GetString209() + string.Join(StringTable.GetString210(), new[] { rule.Key ?? string.Empty, rule.WallType ?? string.Empty,
                    rule.FloorType ?? string.Empty, rule.CeilingType ?? string.Empty, rule.BaseType ?? string.Empty, rule.BaseHeightMm.ToString(StringTable.GetString67(), System.Globalization.CultureInfo.InvariantCulture) }));
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Each line is split at its first '=', so the value keeps any later '=' characters. Lines
        /// with no name before the '=' are skipped. Booleans are true only when they match
        /// bool.TrueString exactly. Values go through the public setters, so change side effects
        /// such as redraws and command requery still run.
        /// </summary>
        private void LoadTune(string text)
        {
            var loaded = new List<RuleDto>();
            foreach (string line in (text ?? string.Empty).Split('\n'))
            {
                int equal = line.IndexOf('=');
                if (equal <= 0) continue;
                string value = line.Substring(equal + 1);
                string name = line.Substring(0, equal);
                if (name == StringTable.GetString211()) KeyParameter = value;
                else if (name == StringTable.GetString212()) MakeWalls = value == bool.TrueString;
                else if (name == StringTable.GetString213()) MakeFloor = value == bool.TrueString;
                else if (name == StringTable.GetString214()) MakeCeiling = value == bool.TrueString;
                else if (name == StringTable.GetString215()) MakeBase = value == bool.TrueString;
                else if (name == StringTable.GetString217()) WriteRoomParams = value == bool.TrueString;
                else if (name == StringTable.GetString206()) WallHeight = value;
                else if (name == StringTable.GetString207()) WallTopOffset = value;
                else if (name == StringTable.GetString208()) FloorOffset = value;
                else if (name == StringTable.GetString218())
                {
                    ConflictPolicy policy;
                    // An unparseable policy leaves Existing unchanged.
                    if (Enum.TryParse(value, out policy)) Existing = policy;
                }
                else if (name == StringTable.GetString216())
                {
                    string[] parts = value.Split('|');
                    double height;
                    // Rule lines need at least five '|' parts or they are ignored. The base height
                    // comes from a sixth part only if it parses and is positive, and falls back to
                    // 80 otherwise. For example, "K|W|F|C|B" and "K|W|F|C|B|-5" both give 80,
                    // while a sixth part of 150 gives 150.
                    if (parts.Length >= 5) loaded.Add(new RuleDto { Key = parts[0], WallType = parts[1], FloorType = parts[2], CeilingType = parts[3], BaseType = parts[4],
                        BaseHeightMm = parts.Length > 5 && NumberParser.TryParseNumber(parts[5], out height) && height > 0 ? height : 80d });
                }
            }
            // Text without rule lines keeps the current rules, though the settings read above have
            // already been applied.
            if (loaded.Count == 0) return;

            Rules.Clear();
            foreach (RuleDto rule in loaded) Rules.Add(NewRule(rule));
            // If no loaded row reports IsDefault, a row built from an empty RuleDto is inserted at
            // the top.
            if (!Rules.Any(r => r.IsDefault)) Rules.Insert(0, NewRule(new RuleDto()));
            RowCheckChanged();
        }

        private static double Offset(string text, double fallback)
        {
            // Used by the sketch geometry and labels; unparseable text yields the fallback, which
            // every caller here passes as 0.
            return NumberParser.ParseOrDefault(text, fallback);
        }

        private static void Add(List<string> lines, string name, string text)
        {
            // A null from NormalizeNumber drops the line entirely, so blank or invalid numeric
            // fields are left out of the preset.
            string value = NumberParser.NormalizeNumber(text);
            if (value != null) lines.Add(name + StringTable.GetString219() + value);
        }

        #endregion

        private void Toast(string text)
        {
            ToastMessage = text;
            ToastVisible = true;
            // Stop followed by Start restarts the 2.5-second countdown, so each new message gets
            // its full display time even while an earlier toast is still visible.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void Raise(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private bool Set<TValue>(ref TValue field, TValue value, [CallerMemberName] string name = null)
        {
            // Equal values raise no event and return false. Callers rely on this return value to
            // run their side effects only on a real change. Every caller here passes an explicit
            // name, so CallerMemberName is not used.
            if (EqualityComparer<TValue>.Default.Equals(field, value)) return false;
            field = value;
            Raise(name);
            return true;
        }

        #endregion
    }
}
