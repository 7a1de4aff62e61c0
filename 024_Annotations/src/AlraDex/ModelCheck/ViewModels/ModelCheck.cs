/*
 * Holds view-model pieces for the check results window: a RelayCommand that passes straight
 * through to RevitCommand, an Option that pairs a value with its label, and IssueViewModel
 * wrapping a CheckIssue for binding. All display properties of IssueViewModel are read live from
 * the wrapped issue. Update swaps the issue, raises notifications, and tells the caller whether
 * search text or grouping changed.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using AlraDex.Core.Views;
using AlraDex.ModelCheck.Models;
using AlraDex.ModelCheck.Assets;

namespace AlraDex.ModelCheck.ViewModels
{
    public class RelayCommand : RevitCommand    {
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null) : base(execute, canExecute) { }
    }

    public class Option<T>
    {
        public T Value { get; set; }
        public string Display { get; set; }
        public Option(T value, string display) { Value = value; Display = display; }
        /// <summary>
        /// Returns Display so lists without a template show the label.
        /// </summary>
        public override string ToString() { return Display; }
    }

    public class IssueViewModel : INotifyPropertyChanged
    {
        private CheckIssue _issue;
        public IssueViewModel(CheckIssue issue) { _issue = issue; }
        public CheckIssue Issue { get { return _issue; } }
        public string Title { get { return Issue.Title; } }
        public string Detail { get { return Issue.Detail; } }
        public string Group { get { return Issue.Group; } }
        /// <summary>
        /// A count shows only for two or more ids, so one id gives an empty badge.
        /// </summary>
        public string CountText { get { return Issue.Ids.Count > 1 ? Issue.Ids.Count.ToString() : string.Empty; } }
        public bool HasCount { get { return Issue.Ids.Count > 1; } }
        public bool CanShow { get { return Issue.Ids.Count > 0; } }
        /// <summary>
        /// Null parts become empty, so an issue with only Title "A" yields "A  ".
        /// </summary>
        public string SearchBlob { get { return (Issue.Title ?? string.Empty) + " " + (Issue.Detail ?? string.Empty) + " " + (Issue.Category ?? string.Empty); } }

        public bool Update(CheckIssue issue, out bool regroup)
        {
            regroup = false;
            // A null issue leaves the current one in place and reports no change.
            if (issue == null) return false;
            // Taken before the swap, because SearchBlob and Category read whichever issue is
            // current.
            string before = SearchBlob + "|" + Issue.Category;
            string oldGroup = Issue.Group;
            _issue = issue;
            Changed();
            regroup = oldGroup != Issue.Group;
            // True when the filter text or category differs, which lets the caller refilter
            // separately from regrouping.
            return before != SearchBlob + "|" + Issue.Category;
        }

        public void Changed()
        {
            // Every derived property must be listed here, or its bindings go stale after Update.
            string[] names = new[] { "Issue", "Title", "Detail", "Group", "CountText", "HasCount", "CanShow", "SearchBlob" };
            for (int i = 0; i < names.Length; i++)
            {
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(names[i]));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
