/*
 * Wraps one clash result and its stored review decisions (state, comment, assignee, author, change
 * time) into a bindable list row, with display texts taken from the result and fallback labels for
 * empty fields. Changes made through the State, Comment and Assignee setters or through SetState
 * and SetAssignee raise PropertyChanged, stamp a UTC change time and then raise Edited, so a
 * listener can save the row. ToData turns the row back into a ReviewItem. SetPresence records
 * whether each side's element still exists in its live file, and that drives the gone texts.
 * SelectableRow is a checkable wrapper over a test summary that raises Toggled whenever its check
 * changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using Strings;

namespace ClashReporting {
    public class IssueItem : INotifyPropertyChanged {
        public override string ToString() { return Name ?? string.Empty; }

        readonly ClashResult _item;
        string _comment = string.Empty, _assignee = string.Empty;
        LinkStatus _presenceA, _presenceB;
        string _linkA, _linkB;
        ClashState _state;

        /// <summary>
        /// When x is null, the state keeps the enum's default value, comment and assignee stay
        /// empty, and Author and Changed stay null; an unrecognised stored state reads as Active
        /// through ParseState.
        /// </summary>
        public IssueItem(ClashResult w, ReviewItem x) {
            _item = w;
            if (x != null) {
                _state = ParseState(x.state);
                _comment = x.comment ?? string.Empty;
                _assignee = x.assignee ?? string.Empty;
                Author = x.author;
                Changed = x.changed;
            }
        }
        /// <summary>
        /// Raised by MarkEdited after the new stamp has been set and notified, so handlers see the
        /// updated Author and Changed.
        /// </summary>
        public event Action<IssueItem> Edited;

        ///<summary>The wrapped <see cref="ClashResult"/>.</summary>
        public ClashResult Item { get { return _item; } }

        ///<summary>The clash's place in the working list.</summary>
        public int Order { get; set; }

        public string Key { get { return _item.Key; } }

        public string TestName { get { return string.IsNullOrEmpty(_item.TestName) ? StringTable.GetString26() : _item.TestName; } }
        public string GroupLabel { get { return _item.HasGroup ? _item.GroupName : StringTable.GetString27(); } }
        public string Name { get { return string.IsNullOrEmpty(_item.Name) ? StringTable.GetString28() : _item.Name; } }
        public string SourceStatus { get { return NormalizeSourceStatus(_item.SourceStatus); } }
        /// <summary>
        /// Uses the absolute value, so distances of -12.5 and 12.5 show the same text; the text is
        /// empty when the result has no distance.
        /// </summary>
        public string DistanceText { get { return
            _item.DistanceMm.HasValue ? Math.Abs(_item.DistanceMm.Value).ToString(StringTable.GetString9(), System.Globalization.CultureInfo.CurrentCulture) + StringTable.GetString29() : string.Empty; } }
        ///<summary>The layer and grid location of the clash.</summary>
        public string PlaceText { get {
            // The layer falls back to the second participant only when the first one's layer is
            // null, not when it is empty. Both parts are joined with the separator only when both
            // are non-empty; otherwise the grid location is returned unless it is null, then the
            // layer, then an empty string.
            string w = _item.FirstParticipant.Layer ?? _item.SecondParticipant.Layer, x = _item.GridLocation;
            return !string.IsNullOrEmpty(x) && !string.IsNullOrEmpty(w) ? w + StringTable.GetString30() + x : x ?? w ?? string.Empty; } }
        public string AText { get { return _item.FirstParticipant.Display; } }
        public string BText { get { return _item.SecondParticipant.Display; } }
        /// <summary>
        /// The row can be located from either side's element id alone or from the clash point
        /// alone.
        /// </summary>
        public bool CanLocate { get { return _item.FirstParticipant.ElementId.HasValue || _item.SecondParticipant.ElementId.HasValue || _item.HasPoint; } }

        ///<summary>Which state a side's element is in.</summary>
        public LinkStatus GetPresence(bool fromA) { return fromA ? _presenceA : _presenceB; }

        ///<summary>The link recorded for a side's element.</summary>
        public string GetLink(bool fromA) { return fromA ? _linkA : _linkB; }

        ///<summary>Whether a side's element is gone from it.</summary>
        public bool IsGoneSide(bool fromA) { return MissingElement(GetPresence(fromA)); }
        public bool GoneA { get { return IsGoneSide(true); } }
        public bool GoneB { get { return IsGoneSide(false); } }

        /// <summary>Records a side's element state and link; notifies the dependent properties
        /// only when something changed.</summary>
        public bool SetPresence(bool fromA, LinkStatus w, string link) {
            // A change in either the status or the link counts; when neither changed, no
            // notifications are raised and false tells the caller that nothing was updated.
            var x = fromA ? _presenceA : _presenceB;
            var y = fromA ? _linkA : _linkB;
            if (x == w && y == link) return false;
            if (fromA) { _presenceA = w; _linkA = link; } else { _presenceB = w; _linkB = link; }
            // Notifies the two side-independent gone properties and then the one property for the
            // side that changed.
            Fire(StringTable.GetString31()); Fire(StringTable.GetString32()); Fire(fromA ? StringTable.GetString34() : StringTable.GetString33());
            return true;
        }
        public bool HasGone { get { return MissingElement(_presenceA) || MissingElement(_presenceB); } }
        public string GoneText { get {
            bool a = MissingElement(_presenceA), b = MissingElement(_presenceB);
            if (!a && !b) return string.Empty;
            // When both sides are missing with the same status and link, one combined line is
            // produced; otherwise each missing side gets its own part, and B's prefix depends on
            // whether an A part comes before it.
            if (a && b && _presenceA == _presenceB && _linkA == _linkB) return StringTable.GetString35() + GoneWord(_presenceA, _linkA, true);
            var w = new List<string>(); if (a) w.Add(StringTable.GetString36() + GoneWord(_presenceA, _linkA, false));
            if (b) w.Add((a ? StringTable.GetString38() : StringTable.GetString37()) + StringTable.GetString39() + GoneWord(_presenceB, _linkB, false));
            return string.Join(StringTable.GetString40(), w); } }
        ///<summary>Whether a side's element is missing from its live file.</summary>
        static bool MissingElement(LinkStatus w) { return w == LinkStatus.Deleted || w == LinkStatus.GoneFromLink || w == LinkStatus.DeletedOrClosed; }
        ///<summary>What a missing side amounts to as one line.</summary>
        static string GoneWord(LinkStatus w, string link, bool sameAll) {
            // Only GoneFromLink with a known link names that link; Deleted, and GoneFromLink
            // without a link, share the generic wording.
            if (w == LinkStatus.GoneFromLink && !string.IsNullOrEmpty(link)) return StringTable.GetString41() + link + StringTable.GetString42();
            if (w == LinkStatus.DeletedOrClosed) return sameAll ? StringTable.GetString44() : StringTable.GetString43();
            return StringTable.GetString45(); }

        public string Author { get; private set; }
        ///<summary>Raw stored timestamp (UTC round-trip).</summary>
        public string Changed { get; private set; }
        ///<summary>Last-changed time as local time, or "" when not yet evaluated.</summary>
        public string ChangedText {
            get {
                if (string.IsNullOrEmpty(Changed)) return string.Empty;
                DateTime ak;
                // AssumeUniversal with AdjustToUniversal reads a stamp without an offset as UTC
                // and keeps it in UTC, so ToLocalTime converts it once; unparsable text gives an
                // empty string instead of an exception.
                if (!DateTime.TryParse(Changed, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out ak)) return string.Empty;
                return ak.ToLocalTime().ToString(StringTable.GetString46(), System.Globalization.CultureInfo.CurrentCulture)
                    + (string.IsNullOrEmpty(Author) ? string.Empty : StringTable.GetString30() + Author);
            }
        }

        public ClashState State {
            get { return _state; }
            // Edited fires only when the value really changed; MarkEdited without a name keeps the
            // stored Author.
            set { if (SetField(ref _state, value, StringTable.GetString47())) MarkEdited(); }
        }
        public string Comment {
            get { return _comment; }
            // Null is turned into an empty string first, so setting null over "" is not counted as
            // an edit.
            set { if (SetField(ref _comment, value ?? string.Empty, StringTable.GetString48())) MarkEdited(); }
        }
        public string Assignee {
            get { return _assignee; }
            set { if (SetField(ref _assignee, value ?? string.Empty, StringTable.GetString49())) MarkEdited(); }
        }

        /// <summary>Record a signed-in state change; raises Edited once.</summary>
        public void SetState(ClashState w, string x) {
            // Unlike the setters, this records the signed-in user as Author along with the new
            // stamp.
            if (_state == w) return;
            _state = w; Fire(StringTable.GetString47()); MarkEdited(x);
        }
        ///<summary>Record a signed-in assignee change.</summary>
        public void SetAssignee(string w, string x) {
            w = w ?? string.Empty;
            if (_assignee == w) return;
            _assignee = w; Fire(StringTable.GetString49()); MarkEdited(x);
        }

        /// <summary>
        /// Order matters: author, then stamp, then the notification, then Edited, so Edited
        /// handlers and bound views see consistent values.
        /// </summary>
        void MarkEdited(string w = null) {
            if (!string.IsNullOrEmpty(w)) Author = w;  //null keeps the stored author
            Changed = UtcStamp(); Fire(StringTable.GetString50());
            var x = Edited; if (x != null) x(this);
        }

        /// <summary>
        /// Formatted with the invariant culture, the same culture ChangedText uses to parse it
        /// back.
        /// </summary>
        static string UtcStamp() { return DateTime.UtcNow.ToString(StringTable.GetString51(), System.Globalization.CultureInfo.InvariantCulture); }
        ///<summary>Sets the author without raising <see cref="Edited"/>.</summary>
        public void SetAuthor(string w) { Author = w; Fire(StringTable.GetString50()); }

        ///<summary>Serialize this clash into the <see cref="ReviewItem"/> format: the review decisions
        ///and the identifiers of the clash.</summary>
        public ReviewItem ToData() {
            // The state is stored by enum name, which ParseState reads back case-insensitively;
            // test and name are the raw values, not the fallback labels.
            return new ReviewItem { key = Key, state = _state.ToString(), comment = _comment, assignee = _assignee, author = Author, changed = Changed, test = _item.TestName, name = _item.Name };
        }

        ///<summary>Text of the row's fields plus comment and assignee, for searching; the fixed
        ///part is built once.</summary>
        string _blob;
        /// <summary>
        /// The fixed fields are joined once and cached, with nulls joining as empty strings;
        /// comment and assignee are appended on every read because they can change after the cache
        /// is built.
        /// </summary>
        public string SearchBlob {
            get {
                if (_blob == null) _blob = string.Join(StringTable.GetString52(),
                    _item.Name, _item.TestName, _item.GridLocation,
                    _item.FirstParticipant.Name, _item.FirstParticipant.SourceFile, _item.FirstParticipant.Layer, _item.SecondParticipant.Name, _item.SecondParticipant.SourceFile, _item.SecondParticipant.Layer,
                    _item.FirstParticipant.ElementId.HasValue ? _item.FirstParticipant.ElementId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
                    _item.SecondParticipant.ElementId.HasValue  ? _item.SecondParticipant.ElementId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : null);
                return _blob + StringTable.GetString52() + _comment + StringTable.GetString52() + _assignee;
            }
        }

        /// <summary>
        /// Any state other than InWork, Fixed and NotClash, including Active, gets the last label.
        /// </summary>
        public static string StateLabel(ClashState w) {
            switch (w) {
                case ClashState.InWork: return StringTable.GetString53();
                case ClashState.Fixed: return StringTable.GetString54();
                case ClashState.NotClash: return StringTable.GetString55();
                default: return StringTable.GetString56();
            }
        }
        /// <summary>
        /// Null, empty or unknown text falls back to Active; Enum.TryParse also accepts numeric
        /// strings, even ones outside the defined members.
        /// </summary>
        public static ClashState ParseState(string w) {
            ClashState ak;
            return Enum.TryParse(w, true, out ak) ? ak : ClashState.Active;
        }
        public static string NormalizeSourceStatus(string w) {
            // Input is trimmed and lower-cased only for the comparison against the five known
            // values; an unknown value is returned unchanged (untrimmed), and null becomes an
            // empty string.
            var ak = (w ?? string.Empty).Trim().ToLowerInvariant();
            if (ak == StringTable.GetString21()) return StringTable.GetString57();
            if (ak == StringTable.GetString22()) return StringTable.GetString58();
            if (ak == StringTable.GetString23()) return StringTable.GetString59();
            if (ak == StringTable.GetString24()) return StringTable.GetString60();
            if (ak == StringTable.GetString25()) return StringTable.GetString61();
            return w ?? string.Empty;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void Fire(string w) { var x = PropertyChanged; if (x != null) x(this, new PropertyChangedEventArgs(w)); }
        /// <summary>
        /// Returns whether the field was assigned, and raises PropertyChanged only in that case, so
        /// callers can chain MarkEdited on real changes.
        /// </summary>
        bool SetField<T>(ref T w, T x, [CallerMemberName] string name = null) {
            if (EqualityComparer<T>.Default.Equals(w, x)) return false;
            w = x; Fire(name); return true;
        }
    }

    ///<summary>A test row that can be checked or unchecked.</summary>
    public class SelectableRow : INotifyPropertyChanged {
        /// <summary>
        /// May be null; Display then falls back to an empty string.
        /// </summary>
        public TestSummary Row;
        public string Display { get { return Row == null ? string.Empty : Row.Display; } }
        public override string ToString() { return Display ?? string.Empty; }
        public event Action Toggled;

        /// <summary>
        /// Rows start checked; the setter ignores unchanged values, then notifies the binding
        /// before raising Toggled.
        /// </summary>
        bool _isChecked = true;
        public bool IsChecked { get { return _isChecked; }
            set { if (_isChecked == value) return; _isChecked = value;
                var x = PropertyChanged; if (x != null) x(this, new PropertyChangedEventArgs(StringTable.GetString62()));
                var w = Toggled; if (w != null) w(); } }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
