/*
 * Holds small WPF helpers and ReturnNotes, which turns a PresenceChange into the message shown in
 * the window. Initial describes the gone sides right after a check, and Delivered describes the
 * selected row's element, or all of them, plus any sides that came back. The private helpers count
 * distinct elements and rows, name the model or links concerned, and add a note about closed
 * worksets when a status may mean a closed workset rather than a deletion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using AlraDex.ClashManager.Models;
using AlraDex.ClashManager.Services;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using Presence = ClashReporting.LinkStatus;

namespace AlraDex.ClashManager.ViewModels
{
    /// <summary>
    /// Only forwards both delegates to RevitCommand.
    /// </summary>
    public class RelayCommand : RevitCommand
    {
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
            : base(execute, canExecute)
        {
        }
    }

    public class Option<T>
    {
        public T Value { get; set; }
        public string Display { get; set; }

        public Option(T value, string display)
        {
            Value = value;
            Display = display;
        }

        /// <summary>
        /// Returning Display lets a list control that shows ToString show the label instead of the
        /// value.
        /// </summary>
        public override string ToString()
        {
            return Display;
        }
    }

    /// <summary>
    /// Строки для окна о том, где стороны ушедших элементов коллизий (см. PresenceChange).
    /// </summary>
    public static class ReturnNotes
    {
        /// <summary>
        /// Строка для окна сразу после проверки - или null, если ничего не ушло.
        /// </summary>
        public static string Initial(PresenceChange change)
        {
            if (change == null || change.Gone.Count == 0) return null;
            List<ParticipantSlot> gone = change.Gone;
            // Only when every gone side is DeletedOrClosed does the message say the elements are
            // merely not visible; a mix gets the place-based wording plus the closed-workset note.
            if (!Hidden(gone)) return "Элементов коллизий нет " + Where(gone) + ": " + Elements(gone) + ", коллизий с ними: " + RowsOf(gone) + ". Такие строки помечены" + ClosedNote(gone);
            return "Элементов коллизий не видно в модели: " + Elements(gone) + ", коллизий с ними: " + RowsOf(gone) + ". " + HiddenNote(true);
        }

        /// <summary>
        /// Строка после записи: про выбранную запись, если ее элемент ушел, - иначе про всех.
        /// </summary>
        public static string Delivered(PresenceChange change, Func<ClashItemViewModel, bool> selected)
        {
            if (change == null) return null;
            string note = null;
            if (change.Gone.Count > 0)
            {
                List<ParticipantSlot> gone = change.Gone;
                // The first gone slot whose row the caller reports as selected; with none, the
                // message covers all gone sides.
                ParticipantSlot chosen = selected != null ? gone.FirstOrDefault(s => selected(s.Row)) : null;
                string amount = Elements(gone) + ", коллизий с ними: " + RowsOf(gone);
                if (Hidden(gone)) note = chosen != null ? "Элемента «" + NameOf(chosen) + "» из выбранной коллизии не видно в модели: " + HiddenNote(false) + " Всего таких элементов: " + amount + "." : "Элементов коллизий не видно в модели: " + amount + ". " + HiddenNote(true) + ".";
                else note = chosen != null ? "Элемента «" + NameOf(chosen) + "» из выбранной коллизии больше нет " + Where(new List<ParticipantSlot> { chosen }) + ". Всего элементов: " + amount + ClosedNote(gone) + "." : "Элементов коллизий больше нет " + Where(gone) + ": " + amount + ". Такие строки помечены" + ClosedNote(gone) + ".";
            }
            // Both parts go to Glue.Sentences, and either of them may be null.
            string back = change.Back.Count > 0 ? "Элементы коллизий снова " + BackWhere(change.Back) + ": " + Elements(change.Back) + "." : null;
            return Glue.Sentences(note, back);
        }

        public static string Place(bool host, List<string> links)
        {
            // Example: host true with links {"L1"} gives "in the model and in link «L1»"; with two
            // links the names are dropped.
            if (links == null || links.Count == 0) return "в модели";
            string program = links.Count == 1 ? "в связи «" + links[0] + "»" : "в связях";
            return host ? "в модели и " + program : program;
        }

        public static void AddLink(List<string> links, string link)
        {
            if (links == null || string.IsNullOrEmpty(link)) return;
            if (!links.Any(l => string.Equals(l, link, StringComparison.OrdinalIgnoreCase))) links.Add(link);
        }

        private static bool Hidden(List<ParticipantSlot> gone)
        {
            // An empty list is never hidden, so Initial and Delivered fall back to the place-based
            // wording.
            return gone.Count > 0 && gone.All(s => s.Presence == Presence.DeletedOrClosed);
        }

        private static string Where(IEnumerable<ParticipantSlot> slots)
        {
            bool host = false;
            List<string> links = new List<string>();
            foreach (ParticipantSlot slot in slots)
            {
                // Only GoneFromLink sides name a link; every other gone status counts as the host
                // model.
                if (slot.Presence == Presence.GoneFromLink) AddLink(links, slot.Row.LinkOf(slot.First));
                else host = true;
            }
            return Place(host, links);
        }

        private static string BackWhere(List<ParticipantSlot> slots)
        {
            // Mixed places, or link sides from several links, fall back to the generic wording on
            // the next lines.
            if (slots.All(s => s.Place == ParticipantPlace.Host)) return "в модели";
            List<string> links = new List<string>();
            foreach (ParticipantSlot slot in slots.Where(s => s.Place == ParticipantPlace.Link)) AddLink(links, slot.Row.LinkOf(slot.First));
            return slots.All(s => s.Place == ParticipantPlace.Link) && links.Count == 1 ? "в связи «" + links[0] + "»" : "на месте";
        }

        private static string HiddenNote(bool many)
        {
            return many ? "Их удалили или они лежат в закрытых рабочих наборах: откройте наборы, и пометка снимется" : "его удалили или он лежит в закрытом рабочем наборе.";
        }

        private static string ClosedNote(IEnumerable<ParticipantSlot> slots)
        {
            return slots.Any(s => s.Presence == Presence.DeletedOrClosed) ? ". Элементы закрытых рабочих наборов окно не видит: откройте наборы, и пометка снимется" : string.Empty;
        }

        private static string NameOf(ParticipantSlot slot)
        {
            string name = slot.Participant.Name;
            return string.IsNullOrWhiteSpace(name) ? "элемент " + slot.Number.ToString(System.Globalization.CultureInfo.InvariantCulture) : name;
        }

        private static int Elements(List<ParticipantSlot> slots)
        {
            // The same element in several rows counts once, with the key compared
            // case-insensitively. Example: key "A" with number 5 in two rows gives 1, while RowsOf
            // gives 2.
            return slots.Select(s => s.Key + "|" + s.Number.ToString(System.Globalization.CultureInfo.InvariantCulture)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        }

        /// <summary>Одна запись при двух ушедших сторонах посчитала бы себя дважды.</summary>
        private static int RowsOf(List<ParticipantSlot> slots)
        {
            return slots.Select(s => s.Row).Distinct().Count();
        }
    }
}
