/*
 * Prepares the sheets list. SheetRows groups and filters its collection view, sorts rows by sheet
 * number and applies a new order to the bound list. SheetSync wraps that reordering so the
 * selected sheet survives it. Rows are compared by Key: ListChoice handles the table during the
 * rebuild, and ChoiceKeeper then decides whether the old choice is kept, returned or replaced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using AlraDex.Core.Watch;
using AlraDex.SheetExport.Models;
using SheetItem = Export.Core.SheetItem;

namespace AlraDex.SheetExport.ViewModels
{
    /// <summary>
    /// The rows of the sheets list and their view.
    /// </summary>
    public static class SheetRows
    {
        /// <summary>
        /// Groups the view by discipline and filters it, live by sheet number and name where
        /// the view allows it.
        /// </summary>
        public static void Shape(ICollectionView view, Predicate<object> filter)
        {
            if (view == null) return;
            // Each call adds one more group description, so shaping the same view twice groups it
            // twice.
            view.GroupDescriptions.Add(new PropertyGroupDescription("Discipline"));
            view.Filter = filter;
            var live = view as ICollectionViewLiveShaping;
            // Without live filtering, the grouping and filter still apply; only the live part is
            // skipped.
            if (live == null || !live.CanChangeLiveFiltering) return;
            live.LiveFilteringProperties.Add("SheetNumber");
            live.LiveFilteringProperties.Add("SheetName");
            live.IsLiveFiltering = true;
        }

        public static List<SheetItem> Ordered(IEnumerable<SheetItem> rows)
        {
            // Null rows give an empty list, and a null number sorts as empty; ordinal order puts
            // "A-10" before "A-2".
            return (rows ?? Enumerable.Empty<SheetItem>())
                .OrderBy(s => s.SheetNumber ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static void Apply(ObservableCollection<SheetItem> list, IList<SheetItem> order, IEnumerable<SheetItem> regrouped)
        {
            if (list == null || order == null) return;
            // Regrouped rows are removed before RowSync.Apply runs.
            if (regrouped != null) foreach (var dead in regrouped) list.Remove(dead);
            RowSync.Apply(list, order);
        }
    }

    /// <summary>
    /// Keeps the selection of the sheets list while its rows are rebuilt.
    /// </summary>
    public sealed class SheetSync
    {
        private readonly ChoiceKeeper<long> _choice = new ChoiceKeeper<long>();
        private readonly ListChoice<SheetItem> _table = new ListChoice<SheetItem>();

        public bool Active { get { return _table.Active; } }

        public bool Offer(SheetItem row)
        {
            return _table.Offer(row);
        }

        public SheetItem Shown(SheetItem preview)
        {
            return _table.Shown(preview);
        }

        public void Chosen(SheetItem row)
        {
            // Only a real row clears the kept choice; null leaves it in place.
            if (row != null) _choice.Forget();
        }

        public void Apply(ObservableCollection<SheetItem> list, IList<SheetItem> order, IEnumerable<SheetItem> regrouped,
                          SheetItem selected, Action<SheetItem> select, Action reselect)
        {
            if (list == null || order == null) return;
            // The rebuild state ends with the using block, even if the update throws.
            using (_table.Rebuild(selected))
                SheetRows.Apply(list, order, regrouped);
            long pick;
            // With no selection, the key passed is 0.
            switch (_choice.Next(selected != null, selected == null ? 0L : selected.Key,
                                 list.Select(s => s.Key), out pick))
            {
                case ChoiceStep.Kept:
                case ChoiceStep.Returned:
                    var current = list.First(s => s.Key == pick);
                    // A different instance with the picked key is selected; the same instance gets
                    // reselect instead.
                    if (current != selected) { if (select != null) select(current); }
                    else if (reselect != null) reselect();
                    break;
                case ChoiceStep.Replaced:
                    // Replaced clears the selection; any other step leaves it as it is.
                    if (select != null) select(null);
                    break;
            }
        }
    }
}
