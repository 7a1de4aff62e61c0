/*
 * Wraps one Revit schedule as a bindable item whose name, kind and check state raise
 * PropertyChanged when they change. The Id and its numeric Key are fixed at construction. Update
 * and Resolve both replace the held ViewSchedule: Update takes a schedule and kind from the
 * caller, and Resolve looks the Id up in a given document. When the document is null, the element
 * is missing or invalid, or the lookup throws, Resolve returns null and keeps the old reference.
 */
using System;
using System.Runtime.CompilerServices;
using System.ComponentModel;


using Autodesk.Revit.DB;

using AlraDex.Core.Elements;

namespace AlraDex.ScheduleExport.ViewModels
{
    public class ScheduleItemViewModel : INotifyPropertyChanged
    {
        private string _name;
        private string _kind;
        private bool _isChecked;

        public override string ToString() => Name ?? string.Empty;

        public ScheduleItemViewModel(ViewSchedule schedule, string kind)
        {
            Id = schedule.Id;
            Key = ElementIds.Number(schedule.Id);
            // Update runs inside the constructor, before any handler can subscribe, so the first
            // Name and Kind values raise no event.
            Update(schedule, kind);
        }

        public ElementId Id { get; }

        /// <summary>
        /// Номер Id -- ключ для сохранения выбора.
        /// </summary>
        public long Key { get; }
        public ViewSchedule Schedule { get; private set; }

        public string Name
        {
            get => _name;
            private set => Set(ref _name, value);
        }

        public string Kind
        {
            get => _kind;
            private set => Set(ref _kind, value);
        }

        /// <summary>
        /// Обновляет ссылку на спецификацию, её имя и вид.
        /// </summary>
        public void Update(ViewSchedule schedule, string kind)
        {
            Schedule = schedule;
            Name = schedule.Name;
            Kind = kind;
        }

        /// <summary>
        /// Находит спецификацию в документе по Id.
        /// Вернёт null, если в модели её нет.
        /// </summary>
        public ViewSchedule Resolve(Document doc)
        {
            try
            {
                var schedule = doc?.GetElement(Id) as ViewSchedule;
                if (schedule == null || !schedule.IsValidObject)
                    return null;

                Schedule = schedule;
                return schedule;
            }
            catch
            {
                return null;
            }
        }

        public bool IsChecked
        {
            get => _isChecked;
            set => Set(ref _isChecked, value);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Equal values return false and raise nothing, so repeating the same name or kind in
            // Update fires no event; the property name comes from the calling setter.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }
    }
}
