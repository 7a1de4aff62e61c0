using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using ChangeTracking;
using HistoryAction = ChangeTracking.ChangeKind;
using AlraDex.Core.Views;
using AlraDex.ModelHistory.Models;
using AlraDex.ModelHistory.Services;

namespace AlraDex.ModelHistory.ViewModels
{
    /// <summary>
    /// Сколько идти до следующего чтения журнала.
    ///
    /// Считается от момента начала чтения, а не от момента его окончания. Если чтение дольше
    /// интервала, следующее запускается сразу.
    ///
    /// Если во время чтения запись ещё не доотправилась, запрос на новое чтение помнится
    /// и выполняется после записи.
    /// </summary>
    public sealed class HistoryReloadPlan
    {
        /// <summary>Когда началось последнее чтение. MinValue, пока чтения не было.</summary>
        public DateTime LoadStarted { get; private set; } = DateTime.MinValue;

        public HistoryReloadPlan(TimeSpan every)
        {
            Every = every;
        }

        public TimeSpan Every { get; }

        /// <summary>К какому моменту назначено следующее чтение или null, когда читать пока не нужно.</summary>
        public DateTime? WantAt { get; private set; }

        /// <summary>Запись готовилась одновременно с чтением, и стоит дождаться, когда она закончится.</summary>
        public bool AfterWrite { get; private set; }

        /// <summary>
        /// Clears any pending request. A request made before this read started is covered by this
        /// read.
        /// </summary>
        public void Started(DateTime now)
        {
            LoadStarted = now;
            WantAt = null;
        }

        /// <summary>Шло ли чтение не меньше интервала.</summary>
        public bool Returned(DateTime now)
        {
            // Stays false until the first read has started, because LoadStarted is still MinValue.
            return LoadStarted != DateTime.MinValue && now - LoadStarted >= Every;
        }

        /// <summary>
        /// whole means the read finished. recorded means the read saw a fresh write. unsent means
        /// that write's queue has not finished sending. lastWritten is when that write finished.
        /// </summary>
        public void Delivered(DateTime now, bool whole, bool recorded, bool unsent, DateTime lastWritten)
        {
            if (recorded)
            {
                if (unsent)
                {
                    // Очередь не доотправилась, и запись, которую мы увидели, могла ещё быть впереди.
                    // Новое чтение назначит Written, когда запись закончится.
                    AfterWrite = true;
                }
                else if (lastWritten > LoadStarted)
                {
                    // Чтение могло стартовать до этой записи, и следующее нужно сразу, не дожидаясь интервала.
                    Want(now);
                }
            }

            // Example: every is 30 s and the read started at 10:00:00. If it is delivered at
            // 10:00:12, the next read is due at 10:00:30. If it is delivered at 10:00:45, the next
            // read is due at once.
            if (whole)
            {
                Want(Later(now, After(LoadStarted, Every)));
            }
        }

        public void Written(DateTime now)
        {
            // A write only triggers a read when an earlier delivery deferred one to it. Other
            // writes leave the plan as it is.
            if (!AfterWrite)
            {
                return;
            }

            AfterWrite = false;
            Want(now);
        }

        /// <summary>
        /// Keeps the earliest requested moment, so a later request never pushes back a sooner one.
        /// </summary>
        private void Want(DateTime at)
        {
            if (!WantAt.HasValue || at < WantAt.Value)
            {
                WantAt = at;
            }
        }

        private static DateTime Later(DateTime first, DateTime second)
        {
            return first > second ? first : second;
        }

        private static DateTime After(DateTime moment, TimeSpan span)
        {
            // Saturates instead of adding, because DateTime + TimeSpan throws when the sum passes
            // MaxValue.
            return DateTime.MaxValue - moment < span ? DateTime.MaxValue : moment + span;
        }
    }

    public class RelayCommand : RevitCommand
    {
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
            : base(execute, canExecute)
        {
        }
    }

    /// <summary>Пункт выпадающего списка: значение и текст для показа.</summary>
    public class Option<T>
    {
        public Option(T value, string display)
        {
            Value = value;
            Display = display;
        }

        public T Value { get; set; }

        public string Display { get; set; }

        public override string ToString() => Display;
    }

    /// <summary>Строка отчёта об истории изменений.</summary>
    public class HistoryRow
    {
        public HistoryRow(HistoryEntry entry)
        {
            Entry = entry;
        }

        public HistoryEntry Entry { get; }

        /// <summary>Дата и время.</summary>
        public string When => Entry.Moment.ToString("dd.MM.yyyy HH:mm");

        /// <summary>Пользователь или пусто, если Revit не отдал имя.</summary>
        public string User => string.IsNullOrEmpty(Entry.UserName) ? string.Empty : Entry.UserName;

        /// <summary>Действие по-русски.</summary>
        public string Action => Entry.ActionText;

        /// <summary>Действие, как значится в базе.</summary>
        public string ActionKey => Entry.Action.ToString();

        /// <summary>Категория и имя элемента: «Стены: Кирпич». Если имени нет, одна категория или номер.</summary>
        public string Title
        {
            get
            {
                var category = string.IsNullOrEmpty(Entry.Category) ? null : Entry.Category;
                var name = string.IsNullOrEmpty(Entry.ElementName) ? null : Entry.ElementName;

                // With neither a category nor a name, the element number is the only label left.
                if (category == null && name == null)
                {
                    return "элемент " + Entry.ElementId;
                }

                if (category == null)
                {
                    return name;
                }

                return name == null ? category : category + ": " + name;
            }
        }

        /// <summary>Уточнение: номер, тип, уровень, рабочий набор, операция.</summary>
        public string Detail
        {
            get
            {
                // The id always comes first, so the detail is never empty.
                var parts = new List<string> { "id " + Entry.ElementId };

                if (!string.IsNullOrEmpty(Entry.TypeName))
                {
                    parts.Add(Entry.TypeName);
                }

                if (!string.IsNullOrEmpty(Entry.LevelName))
                {
                    parts.Add(Entry.LevelName);
                }

                if (!string.IsNullOrEmpty(Entry.WorksetName))
                {
                    parts.Add(Entry.WorksetName);
                }

                if (!string.IsNullOrEmpty(Entry.Operation))
                {
                    parts.Add("«" + Entry.Operation + "»");
                }

                return string.Join(" · ", parts);
            }
        }

        /// <summary>Удалённый элемент не показать: по его id ничего не найдётся.</summary>
        public bool CanShow => Entry.Action != HistoryAction.Deleted && Entry.ElementId > 0;

        public override string ToString() => Title;
    }
}
