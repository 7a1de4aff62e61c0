/*
 * Keeps a list of dimension-type choices for grid dimensioning, each item wrapping a Revit
 * DimensionType with its id and display title, headed by one item without an id that serves as the
 * default. BuildItems creates the list and SyncTypes refreshes it against the document's current
 * types. ResolveSelection decides which item should be selected using a ChoiceHistory. ResolveType
 * hands back a usable DimensionType, reloading it from the document when the cached one has become
 * invalid. Title changes raise PropertyChanged so bound views refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Dimensions.AdditionalFiles.SimpleJson;
using Resources;

namespace App.GridDimensioning
{
    public class DimensionItem : INotifyPropertyChanged
    {
        private string _title;
        public DimensionType Type { get; set; }
        public ElementId Id { get; set; }

        public string Title
        {
            get { return _title; }
            set
            {
                // Returning on an equal value keeps bindings from receiving change notifications
                // when nothing changed.
                if (_title == value) return;
                _title = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetString122()));
            }
        }

        public override string ToString()
        {
            return Title ?? string.Empty;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The default item comes first; with a null document it is the only entry.
        /// </summary>
        public static System.Collections.ObjectModel.ObservableCollection<DimensionItem> BuildItems(Document doc)
        {
            var result = new System.Collections.ObjectModel.ObservableCollection<DimensionItem>
            {
                new DimensionItem {Title = StringTable.GetString123()}
            };

            if (doc == null) return result;
            var dims = GridDimensioner.GetDimensionTypes(doc);
            foreach (DimensionType cfg in dims) result.Add(Create(cfg));

            return result;
        }

        public static bool MatchesSelection(AlraDex.ExportView.Dimension left, IEnumerable<DimensionItem> right, Document doc)
        {
            // Items without an Id are filtered out below, so the default entry never counts as a
            // match.
            if (left == null) return false;
            if (left.Whole) return true;
            if (left.Intersect(right.Where(w => w.Id != null).Select(w => w.Id))) return true;
            if (left.Intersect(typeof(DimensionType))) return true;
            return false;
        }

        public static void SyncTypes(System.Collections.ObjectModel.ObservableCollection<DimensionItem> source, Document doc)
        {
            if (source == null || doc == null) return;

            // Reusing the existing default instance keeps it stable through the merge; a new one
            // is made only if the list has none.
            var def = source.FirstOrDefault(w => w.Id == null) ?? new DimensionItem
            {
                Title = StringTable.GetString123()
            };

            // Items and the document's types are paired by their long id: a paired item takes the
            // fresh type and name in place, and Create is supplied for building items from types.
            var others = source
                .Where(w => w.Id != null)
                .OuterJoin((IEnumerable<DimensionType>)GridDimensioner.GetDimensionTypes(doc),
                    o => o.Id.GetLongId(),
                    i => i.Id.GetLongId(),
                    Create,
                    (o, i) =>
                    {
                        o.Type = i;
                        o.Title = i.Name;
                    }
                );
            // The default is put first again so it stays at the head after merging.
            var all = new List<DimensionItem> {def};
            all.AddRange(others);
            source.Merge(all);
        }

        public static DimensionItem ResolveSelection(
            IList<DimensionItem> source,
            DimensionItem sel, ChoiceHistory<long> def,
            out string message,
            out ChoiceState conf)
        {
            message = null;
            conf = ChoiceState.Default;

            // empty source 
            if (source == null || source.Count == 0)
                return sel;
            // default value
            var fallBack = source.FirstOrDefault(d => d.Id == null) ?? source[0];

            // For a null selection or the default item, Resolve receives false and an id of 0.
            var hasValue = sel != null && sel.Id != null;
            // Only ids of real types are offered as candidates; Resolve reports the chosen id
            // through key.
            conf = def.Resolve(hasValue, hasValue ? sel.Id.GetLongId() : 0,
                source.Where(d => d.Id != null).Select(d => d.Id.GetLongId()), out long key);

            // sv is null when key matches no listed type, for example when that type was deleted.
            var sv = source.FirstOrDefault(s => s.Id != null && s.Id.GetLongId() == key);
            switch (conf)
            {
                case ChoiceState.Toggle: return sv ?? fallBack;
                case ChoiceState.Add:
                    // message
                    if (sv == null)
                    {
                        conf = ChoiceState.Default;
                        return fallBack;
                    }

                    message = StringTable.GetString124() + sv.Title + StringTable.GetString125();
                    return sv;
                case ChoiceState.Conflict:
                    // Conflict names both the selected title and the fallback title; sel is
                    // dereferenced here.
                    message = StringTable.GetString124() + sel.Title + StringTable.GetString126() + fallBack.Title +
                           StringTable.GetString66();
                    return fallBack;
                default: return fallBack;
            }
        }

        public static DimensionType ResolveType(Document doc, DimensionItem source, out string textMessage)
        {
            textMessage = string.Empty;
            // The default item carries no Type, so it resolves to null with an empty message.
            if (source == null || source.Type == null) return null;
            if (AlignmentService.IsValidElement(source.Type)) return source.Type;
            DimensionType actual = null;
            try
            {
                // try refresh
                actual = doc != null && source.Id != null ? doc.GetElement(source.Id) as DimensionType : null;
            }
            catch
            {
                actual = null;
            }

            if (AlignmentService.IsValidElement(actual))
            {
                // Storing the refreshed element lets the next call return through the validity
                // check at once.
                source.Type = actual;    //  refresh it
                return actual;
            }

            // Only when neither the cached nor the reloaded type is valid is a message built from
            // the item's title.
            textMessage = StringTable.GetString127() + source.Title + StringTable.GetString128();
            return null;
        }

        private static DimensionItem Create(DimensionType i)
        {
            return new DimensionItem
            {
                Type = i,
                Id = i.Id,
                Title = i.Name
            };
        }
    }
}
