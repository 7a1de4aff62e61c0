/*
 * Support types for the export view model: a command wrapper, helpers that turn lists of schedule
 * or book names into one message, and an observable row for a schedule in the selection list. The
 * formatters return null for an empty list and otherwise build a singular or list phrase from I18n
 * pieces. ScheduleItem keeps its element id and numeric key fixed for life and can reload or
 * re-resolve the schedule it points to, raising change notifications for binding.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Watch;
using AlraDex.Core.Views;
using AlraDex.ScheduleExport;

namespace ScheduleExport.Support
{
    public class ActionCommand : RevitCommand
    {
        public ActionCommand(Action<object?> execute, Predicate<object?>? canExecute = null) : base(execute, canExecute) { }
    }

    public static class ListFormatter
    {
        private const int Shown = 3;

        public static GoneNotice<long> CreateLookup() => new GoneNotice<long>(null, Glue.Spaced, null);

        /// <summary>
        /// One name uses the singular wording without quotes; two or more use the list wording with
        /// quoted names.
        /// </summary>
        public static string? FormatNames(IList<string>? names)
        {
            if (names == null || names.Count == 0) return null;
            if (names.Count != 1) return I18n.ScheduleListPrefix + Names(names) + I18n.ListSuffix;
            return I18n.NamePrefix + names[0] + I18n.ScheduleNameSuffix;
        }

        public static string? FormatNamesAlt(IList<string>? names)
        {
            if (names == null || names.Count == 0) return null;
            if (names.Count != 1) return I18n.BookListPrefix + Names(names) + I18n.ListSuffix;
            return I18n.NamePrefix + names[0] + I18n.BookNameSuffix;
        }

        public static string? FormatNamesSummary(IList<string>? names)
        {
            if (names == null || names.Count == 0) return null;
            if (names.Count != 1) return I18n.SummaryListPrefix + Names(names) + I18n.ListSuffix;
            return I18n.NamePrefix + names[0] + I18n.SummaryNameSuffix;
        }

        public static string? FormatNamePair(IList<string>? names, IList<string>? bookNames)
        {
            return Glue.Spaced(FormatNames(names), FormatNamesAlt(bookNames));
        }

        /// <summary>
        /// Quotes at most three names. More than that adds AndMore and the number left out,
        /// formatted for the current culture; for example, five names show three quoted names and
        /// then 2.
        /// </summary>
        private static string Names(IList<string> names)
        {
            var text = string.Join(", ", names.Take(Shown).Select(n => "\"" + n + "\""));
            return names.Count > Shown ? text + I18n.AndMore + (names.Count - Shown).ToString(CultureInfo.CurrentCulture) : text;
        }
    }

    public class ScheduleItem : INotifyPropertyChanged
    {
        public ScheduleItem(ViewSchedule schedule, string kind)
        {
            Id = schedule.Id;
            // Key is derived once from the id and never changes, while Name, Kind and Schedule can
            // be refreshed through Load.
            Key = ElementIds.Number(schedule.Id);
            Load(schedule, kind);
        }

        public ElementId Id { get; }
        public long Key { get; }
        public ViewSchedule? Schedule { get; private set; }

        private string _name = string.Empty;
        private string _kind = string.Empty;
        private bool _isChecked;

        public string Name { get => _name; private set => Set(ref _name, value); }
        public string Kind { get => _kind; private set => Set(ref _kind, value); }

        public void Load(ViewSchedule schedule, string kind)
        {
            Schedule = schedule;
            Name = schedule.Name;
            Kind = kind;
        }

        /// <summary>
        /// Looks the id up again in the given document and stores what it finds. A null document, a
        /// missing or invalid element, a non-schedule or a thrown exception gives null and leaves
        /// the previously stored Schedule as it was.
        /// </summary>
        public ViewSchedule? Resolve(Document? document)
        {
            try
            {
                if (document?.GetElement(Id) is ViewSchedule schedule && schedule.IsValidObject)
                {
                    Schedule = schedule;
                    return schedule;
                }
            }
            catch { }
            return null;
        }

        public bool IsChecked
        {
            get => _isChecked;
            set => Set(ref _isChecked, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the calling property's name only when the value actually
        /// changes, and reports whether it did.
        /// </summary>
        private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }

        public override string ToString() => Name ?? string.Empty;
    }
}
