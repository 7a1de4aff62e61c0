/*
 * Decides which workset the illustration and its caption describe, and what that workset would
 * look like if it were deleted. Rows are read through the supplied delegate on every query instead
 * of being copied. A second delegate reports whether a row has unapplied visibility edits. A row
 * hovered for deletion takes priority over the list choice, which takes priority over the active
 * or first row. List rebuilds are wrapped in Rebuild and followed by Settle, and Refresh raises
 * every derived property at once because all of them depend on the same state. WorksetLook turns
 * the flags of the shown row into three plan drawings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.Worksets.Services;

namespace AlraDex.Worksets.ViewModels
{
    /// <summary>Какой набор показан на рисунке и что будет с ним при удалении.</summary>
    public sealed class WorksetFocus : INotifyPropertyChanged
    {
        /// <summary>
        /// Called on each read, so rows added or removed elsewhere are seen without this class
        /// being told.
        /// </summary>
        private readonly Func<IReadOnlyList<IWorksetRow>> _rows;
        private readonly Func<IWorksetRow, bool> _edited;
        /// <summary>
        /// _set holds the user's list choice; _deleting holds the row under the delete hover and is
        /// null when there is none.
        /// </summary>
        private IWorksetRow _set;
        private IWorksetRow _deleting;
        private readonly ListChoice<IWorksetRow> _list = new ListChoice<IWorksetRow>();
        
        public WorksetFocus(Func<IReadOnlyList<IWorksetRow>> rows, Func<IWorksetRow, bool> edited)
        {
            _rows = rows;
            _edited = edited;
        }
        
        /// <summary>Выбранный в списке набор.</summary>
        public IWorksetRow Set
        {
            // The getter passes the stored choice through the list helper, so the value the
            // binding sees may differ from _set.
            get { return _list.Shown(_set); }
            set
            {
                // When the list helper declines the value, the assignment is ignored and _set
                // keeps its previous row.
                if (!_list.Offer(value)) return;
                // Assigning the same row again skips Refresh and its eight notices.
                if (ReferenceEquals(_set, value)) return;
                _set = value;
                Refresh();
            }
        }
        
        /// <summary>Показанный набор: удаляемый, а без него -- выбранный, если он остался в модели, иначе активный или первый.</summary>
        public IWorksetRow Row
        {
            get
            {
                // The hovered row wins. Otherwise, a chosen row that is gone falls back: with rows
                // A (active) and C and _set = B, the result is A; with no active row it is C; with
                // an empty list it is null.
                if (_deleting != null) return _deleting;
                IReadOnlyList<IWorksetRow> rows = _rows();
                if (_set != null && rows.Contains(_set)) return _set;
                return rows.FirstOrDefault(r => r.IsActive) ?? rows.FirstOrDefault();
            }
        }
        
        /// <summary>Флажок под показанным набором.</summary>
        public bool Visible
        {
            get { return Row?.VisibleInNewViews ?? false; }
            set
            {
                IWorksetRow row = Row;
                // Edits are dropped while a delete preview is shown, so the hovered row is not
                // changed by this setter. The setter raises no notice itself, so Look, Caption and
                // Unapplied update only when Refresh runs.
                if (row == null || _deleting != null) return;
                row.VisibleInNewViews = value;
            }
        }
        
        /// <summary>Видимость изменена, но ещё не отправлена в Revit.</summary>
        public bool Unapplied
        {
            get
            {
                IWorksetRow row = Row;
                return row != null && _edited(row);
            }
        }
        
        /// <summary>Показано не состояние набора, а то, что станет после его удаления.</summary>
        public bool Deleting { get { return _deleting != null; } }

        /// <summary>В какой набор уйдут элементы удаляемого.</summary>
        public IWorksetRow DeleteTo
        {
            // Computed only during a delete preview; otherwise it is null, which Look and Caption
            // read as no preview.
            get { return _deleting == null ? null : DeleteTarget(_rows(), _deleting); }
        }
        
        /// <summary>Изображение показанного набора.</summary>
        public WorksetLook Look
        {
            get
            {
                IWorksetRow row = Row;
                if (row == null) return WorksetLook.None;
                IWorksetRow into = DeleteTo;
                // During a delete preview the visibility that matters is the target's. The flag
                // passed is false when there is no target, for example when deleting the only
                // workset.
                return WorksetLook.Of(row.IsActive, row.IsOpen, row.VisibleInNewViews, _edited(row), row.HasOwner,
                    _deleting != null, into != null && into.VisibleInNewViews);
            }
        }
        
        /// <summary>Подпись над рисунком.</summary>
        public string Caption
        {
            get
            {
                IWorksetRow row = Row;
                if (row == null) return "Наборов нет.";
                // The active name is looked up separately because the shown row need not be the
                // active one.
                IWorksetRow active = _rows().FirstOrDefault(r => r.IsActive);
                // The owner is passed only when HasOwner is true, so an empty owner adds no busy
                // line.
                return CaptionOf(row.Name, row.CountText, row.IsActive, row.IsOpen, row.VisibleInNewViews, _edited(row), row.HasOwner ? row.Owner : null, active != null ? active.Name : null, _deleting != null, DeleteTo == null ? null : DeleteTo.Name);
            }
        }
        
        /// <summary>Подсказка к перегородкам на рисунке.</summary>
        public string PartsTip
        {
            get
            {
                IWorksetRow row = Row;
                if (row == null) return null;
                if (!row.IsOpen) return "Перегородки: элементы набора «" + row.Name + "». Набор закрыт, в модель они не загружены";
                return "Перегородки: элементы набора «" + row.Name + "», " + row.CountText;
            }
        }
        
        public static string CaptionOf(string name, string count, bool isActive, bool isOpen, bool visible,
            bool unapplied, string owner, string active, bool deleting, string into)
        {
            // During a delete preview the caption states only the outcome. Deleting B while A is
            // active says that B's elements move to A; with no other row left, it says deletion is
            // not possible.
            if (deleting)
            {
                return into != null ?
                    "Если удалить «" + name + "», его элементы переедут в «" + into + "»."
                    : "«" + name + "» единственный набор, удалить его нельзя.";
            }
            List<string> lines = new List<string>();
            // Закрытый набор в модель не загружен.
            if (!isOpen) lines.Add("«" + name + "» закрыт: элементы не загружены в модель, на видах их нет.");
            else
            {
                lines.Add("«" + name + "», " + count + ".");
                lines.Add(isActive ? "Это активный набор: новые элементы попадут в него."
                    : active != null ? "Новые элементы попадут в активный «" + active + "»."
                    : "Новые элементы попадут в активный набор.");
                lines.Add(visible ? "Виден на видах без своей настройки набора."
                    : "Скрыт на видах без своей настройки набора.");
                if (unapplied) lines.Add("Галочка ещё не применена: «Применить видимость».");
            }
            if (!string.IsNullOrEmpty(owner)) lines.Add("Занят: " + owner + ".");
            // The lines are joined with single spaces into one paragraph.
            return string.Join(" ", lines);
        }

        /// <summary>В какой набор уйдут элементы удаляемого: в активный, иначе первый. Пусто, если он в модели один.</summary>
        public static T DeleteTarget<T>(IEnumerable<T> rows, T deleted) where T : class, IWorksetRow
        {
            // Rows are excluded by reference, so a different row object with equal values still
            // counts as remaining.
            List<T> left = rows.Where(r => !ReferenceEquals(r, deleted)).ToList();
            if (left.Count == 0) return null;
            // Rows A, B (active) and C: deleting B leaves A and C with no active row, so the
            // result is A; deleting A gives B.
            T active = left.FirstOrDefault(r => r.IsActive);
            return active != null ? active : left[0];
        }
        
        /// <summary>Начинает перестройку списка, сохраняя выбранный набор.</summary>
        public IDisposable Rebuild()
        {
            // Passes the current choice into the rebuild. Dispose the result to end the rebuild,
            // then call Settle.
            return _list.Rebuild(_set);
        }

        /// <summary>После перестройки списка выбранный набор мог уйти из модели: тогда выбор переходит к активному.</summary>
        public void Settle()
        {
            IReadOnlyList<IWorksetRow> rows = _rows();
            // Unlike Row, this writes the fallback back into _set, so the stored choice moves to
            // the active or first row, or to null when the list is empty.
            if (_set == null || !rows.Contains(_set)) _set = rows.FirstOrDefault(r => r.IsActive) ?? rows.FirstOrDefault();
            // A hovered row that no longer exists is dropped, so the preview never describes a
            // removed workset.
            if (_deleting != null && !rows.Contains(_deleting)) _deleting = null;
            // Set is raised here because _set may have changed without going through its setter.
            OnChanged("Set");
            Refresh();
        }
        
        /// <summary>Наведение на удаление строки; null снимает его.</summary>
        public void Hover(IWorksetRow row)
        {
            // Hovering the same row again does nothing; passing null ends the preview.
            if (ReferenceEquals(_deleting, row)) return;
            _deleting = row;
            Refresh();
        }
        
        public void Refresh()
        {
            // Every derived property is raised, since each one reads Row, _deleting or the rows
            // list.
            OnChanged("Row");
            OnChanged("Visible");
            OnChanged("Unapplied");
            OnChanged("Deleting");
            OnChanged("DeleteTo");
            OnChanged("Look");
            OnChanged("Caption");
            OnChanged("PartsTip");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        
        private void OnChanged(string name)
        {
            PropertyChangedEventHandler h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>Внешний вид рисунка по выбранному набору: разделение элементов, видимость и предпросмотр удаления.</summary>
    public sealed class WorksetLook
    {
        public PlanLook Plan { get; private set; }
        
        /// <summary>Видимость на новых видах.</summary>
        public PlanLook Upper { get; private set; }
        
        public PlanLook Lower { get; private set; }

        public bool Unapplied { get; private set; }
        
        public bool Busy { get; private set; }
        
        /// <summary>Состояние показанного набора: видимость на видах, занятость и предпросмотр удаления.</summary>
        public static WorksetLook Of(bool isActive, bool isOpen, bool visible, bool unapplied, bool busy, bool deleting,
            bool intoVisible)
        {
            // During a delete preview the workset's own partitions get the new mark instead of
            // kept.
            SchemeMark own = deleting ? SchemeMark.New : SchemeMark.Kept;
            // Column marks depend only on whether the shown workset is active, not on deletion.
            SchemeMark columns = isActive ? SchemeMark.Body : SchemeMark.New;
            // For example, deleting a visible workset into a hidden one gives shown = false, so
            // the upper plan marks the partitions as removed.
            bool shown = deleting ? intoVisible : visible;
            // Plan marks the partitions removed when the workset is closed. Upper applies
            // visibility in new views to the partitions, and Lower keeps the partitions' own mark.
            // Upper and Lower hide the partitions of a closed workset. The added element is hidden
            // when previewing deletion of the active workset, and Unapplied is suppressed during
            // any delete preview.
            return new WorksetLook
            {
                Plan = new PlanLook
                {
                    Parts = isOpen ? own : SchemeMark.Removed,
                    Part3 = isOpen ? own : SchemeMark.Removed,
                    Column1 = columns,
                    Columns = columns,
                    Added = isActive ? SchemeMark.Kept : SchemeMark.New,
                    AddedShown = !(deleting && isActive)
                },
                Upper = new PlanLook
                {
                    PartsShown = isOpen,
                    Parts = shown ? own : SchemeMark.Removed,
                    Part3 = shown ? own : SchemeMark.Removed,
                    Column1 = columns,
                    Columns = columns
                },
                Lower = new PlanLook
                {
                    PartsShown = isOpen,
                    Parts = own,
                    Part3 = own,
                    Column1 = columns,
                    Columns = columns
                },
                Unapplied = unapplied && !deleting,
                Busy = busy
            };
        }
        
        /// <summary>
        /// Used when there are no rows: the plan marks the partitions as removed, and the other two
        /// drawings hide them.
        /// </summary>
        public static readonly WorksetLook None = new WorksetLook
        {
            Plan = new PlanLook { Parts = SchemeMark.Removed, Part3 = SchemeMark.Removed },
            Upper = new PlanLook { PartsShown = false },
            Lower = new PlanLook { PartsShown = false }
        };
    }
}
