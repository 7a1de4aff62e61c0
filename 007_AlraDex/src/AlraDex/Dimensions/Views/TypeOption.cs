using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core.Elements;
using AlraDex.Core.Watch;
using AlraDex.Dimensions.Services;

namespace AlraDex.Dimensions.Views
{
    /// <summary>
    /// Тип размера в списке окна команды. Пункт «По умолчанию» не несёт типа.
    /// </summary>
    public class TypeOption : INotifyPropertyChanged
    {
        private string _title;

        public DimensionType Type { get; set; }

        /// <summary>Id типа; у пункта «По умолчанию» пусто.</summary>
        public ElementId Id { get; set; }

        public string Title
        {
            get { return _title; }
            set
            {
                // Assigning an equal title raises no PropertyChanged event, so repeated syncs do
                // not refresh the list for no reason.
                if (_title == value) return;
                _title = value;
                var handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs("Title"));
            }
        }

        /// <summary>Текст пункта в списке.</summary>
        public override string ToString()
        {
            return Title ?? string.Empty;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Список типов: первым идёт пункт «По умолчанию», за ним линейные типы размеров проекта.</summary>
        public static ObservableCollection<TypeOption> Load(Document doc)
        {
            // The default entry is always present, even when there is no document.
            var list = new ObservableCollection<TypeOption> { new TypeOption { Title = DefaultTitle } };
            if (doc == null) return list;

            foreach (var type in GridDimensionService.LinearTypes(doc)) list.Add(New(type));
            return list;
        }

        /// <summary>Менялся ли на модели тип размера, пункт «По умолчанию» к этому не относится.</summary>
        public static bool Touched(ModelChange change, IEnumerable<TypeOption> list, Document doc)
        {
            if (change == null) return false;
            // A whole-model change always counts as touched, with no check of the ids.
            if (change.Whole) return true;
            // Only entries with an id are checked for deletion; the default entry has none, so it
            // never matches.
            if (change.DeletedAny(list.Where(o => o.Id != null).Select(o => o.Id))) return true;
            return change.Touches(typeof(DimensionType));
        }

        /// <summary>Строит список заново: пункт по умолчанию всегда первым, остальное сверяется по Id.</summary>
        public static void Sync(ObservableCollection<TypeOption> list, Document doc)
        {
            if (list == null || doc == null) return;

            // The existing default entry object is reused, so a selection bound to it survives the
            // sync.
            var def = list.FirstOrDefault(o => o.Id == null) ?? new TypeOption { Title = DefaultTitle };
            // Rows are matched by numeric element id. Matched rows are updated in place with the
            // fresh type and name, and unmatched types get new rows.
            var rows = RowSync.Merge(list.Where(o => o.Id != null),
                                     GridDimensionService.LinearTypes(doc),
                                     new Func<TypeOption, long>(o => ElementIds.Number(o.Id)),
                                     new Func<DimensionType, long>(t => ElementIds.Number(t.Id)),
                                     New,
                                     (o, t) => { o.Type = t; o.Title = t.Name; });

            // The default entry is placed first in the new list, whatever position it had before.
            var fresh = new List<TypeOption> { def };
            fresh.AddRange(rows);
            RowSync.Apply(list, fresh);
        }

        /// <summary>
        /// Сверяет выбранный пункт с обновлённым списком: возвращает пункт, который
        /// должен быть выбран, а при смене выбора пишет причину в note.
        /// </summary>
        public static TypeOption Settle(IList<TypeOption> list, TypeOption chosen, ChoiceKeeper<long> keeper,
                                        out string note, out ChoiceStep step)
        {
            note = null;
            step = ChoiceStep.Kept;
            // An empty list leaves the choice untouched and the step stays Kept.
            if (list == null || list.Count == 0) return chosen;

            // If no entry without an id exists, the first entry takes the role of default.
            var def = list.FirstOrDefault(o => o.Id == null) ?? list[0];
            var had = chosen != null && chosen.Id != null;
            long key;
            // The keeper gets 0 as the key when nothing is chosen, or when the default entry is
            // chosen.
            step = keeper.Next(had, had ? ElementIds.Number(chosen.Id) : 0L,
                               list.Where(o => o.Id != null).Select(o => ElementIds.Number(o.Id)),
                               out key);

            var same = list.FirstOrDefault(o => o.Id != null && ElementIds.Number(o.Id) == key);
            switch (step)
            {
                case ChoiceStep.Kept:
                    return same ?? def;

                // If the keeper points at a type that is not in the list, the default entry is
                // chosen and the step is reported as Kept, so no note is produced.
                case ChoiceStep.Returned:
                    if (same == null)
                    {
                        step = ChoiceStep.Kept;
                        return def;
                    }
                    note = "Тип размера «" + same.Title + "» снова в проекте и снова выбран.";
                    return same;

                case ChoiceStep.Replaced:
                    // Dropped is assumed to come only after a real choice, since chosen.Title is
                    // read here.
                    note = "Тип размера «" + chosen.Title + "» удалён из проекта, выбран «" + def.Title + "».";
                    return def;

                default:
                    return def;
            }
        }

        // ===== выбор типа перед работой =====

        /// <summary>
        /// Свежий DimensionType по выбранному пункту. Тип может быть удалён из
        /// проекта между открытиями команды: тогда в note попадает причина, а
        /// возвращается null (брать тип по умолчанию).
        /// </summary>
        public static DimensionType Fresh(Document doc, TypeOption option, out string note)
        {
            note = string.Empty;
            if (option == null || option.Type == null) return null;

            // The cached type is used first; the document is looked up only when that object is no
            // longer valid.
            if (DimensionTools.Alive(option.Type)) return option.Type;

            DimensionType own = null;
            // Any failure to look up the id is treated the same as a missing type.
            try { own = doc != null && option.Id != null ? doc.GetElement(option.Id) as DimensionType : null; }
            catch { own = null; }

            if (DimensionTools.Alive(own))
            {
                // The entry is updated with the fresh object, so later calls take the fast path.
                option.Type = own;
                return own;
            }

            // The note starts with ". " because it is meant to be appended to another message.
            note = ". Тип размера «" + option.Title + "» удалён из проекта, взят тип по умолчанию";
            return null;
        }

        /// <summary>Подпись пункта без выбранного типа.</summary>
        private const string DefaultTitle = "По умолчанию";

        private static TypeOption New(DimensionType type)
        {
            return new TypeOption { Type = type, Id = type.Id, Title = type.Name };
        }
    }
}
