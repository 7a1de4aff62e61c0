/*
 * Wraps an issue record for data binding, exposing its title, detail, group and id count as
 * read-only properties and raising change notifications when the wrapped issue is replaced.
 * UpdateIssue swaps the held issue, notifies each listed property, and reports whether the group
 * or the search text changed, so a caller can re-sort or re-filter. Also declares a marker
 * attribute, a module-level attribute holding an integer, a command class that passes its
 * delegates to its base, and a value-with-label pair.
 */
using System;

namespace Annotations {
    [Marker]
    internal sealed class MarkerAttribute : Attribute { public MarkerAttribute() { } }

    [Marker]
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class ModuleVersionAttribute : Attribute { public readonly int Version; public ModuleVersionAttribute(int version) { Version = version; } }
}

namespace Annotations {
    using AlraDex.Core.Views;
    using System;

    public class RelayCommand : RevitCommand {
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null) : base(execute, canExecute) { }
    }
}

namespace Annotations {
    /// <summary>
    /// ToString returns Display, so any text conversion of the pair shows the label rather than the
    /// value.
    /// </summary>
    public class LabeledValue<T> {
        public T Value { get; set; }
        public string Display { get; set; }

        public LabeledValue(T value, string display) {
            Value = value;
            Display = display;
        }

        public override string ToString() {
            return Display;
        }
    }
}

namespace Annotations {
    using System.ComponentModel;
    using App.Resources;

    public class IssueViewModel : INotifyPropertyChanged {
        Issue _issue;

        public IssueViewModel(Issue issue) {
            _issue = issue;
        }

        public Issue Issue {
            get { return _issue; }
        }

        public string Title {
            get { return Issue.Title; }
        }

        public string Detail {
            get { return Issue.Detail; }
        }

        public string Group {
            get { return Issue.Group; }
        }

        /// <summary>
        /// Uses the same above-one threshold as HasCount: zero or one id gives an empty string,
        /// three ids give "3".
        /// </summary>
        public string CountText {
            get {
                return (Issue.Ids.Count > 1) ? Issue.Ids.Count.ToString() : string.Empty;
            }
        }

        public bool HasCount {
            get { return Issue.Ids.Count > 1; }
        }

        /// <summary>
        /// True for a single id even though CountText is empty for it.
        /// </summary>
        public bool CanShow {
            get { return Issue.Ids.Count > 0; }
        }

        public string SearchBlob {
            get { return (Issue.Title ?? string.Empty) + ResourceStrings.GetString19() + (Issue.Detail ?? string.Empty) + ResourceStrings.GetString19() + (Issue.Category ?? string.Empty); }
        }

        /// <summary>
        /// Returns false with groupChanged false on a null issue, keeping the current one. The old
        /// group and key must be read before _issue is replaced; the result is true when the search
        /// text or category differs.
        /// </summary>
        public bool UpdateIssue(Issue issue, out bool groupChanged) {
            groupChanged = false;
            if (issue == null) return false;
            var oldGroup = Issue.Group;
            var oldKey = SearchBlob + ResourceStrings.GetString20() + Issue.Category;
            _issue = issue;
            RaiseAllChanged();
            groupChanged = oldGroup != Issue.Group;
            var newKey = SearchBlob + ResourceStrings.GetString20() + Issue.Category;
            return oldKey != newKey;
        }

        public void RaiseAllChanged() {
            // One event per name, in array order; nothing is raised when no handler is attached.
            var names = new string[] { ResourceStrings.GetString21(), ResourceStrings.GetString22(), ResourceStrings.GetString23(), ResourceStrings.GetString24(), ResourceStrings.GetString25(), ResourceStrings.GetString26(), ResourceStrings.GetString27(), ResourceStrings.GetString28() };
            foreach (var name in names) {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
