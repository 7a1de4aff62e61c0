/*
 * Decides which link row and which action the preview shows, and the caption that explains them.
 * Item, Action and Caption are computed on each read from the focused row, the hovered row, the
 * hovered action and a batch flag. Focus and Hover change that state and raise change events for
 * all three properties. The two delegates supply the rows currently shown and all rows, so list
 * filtering shows up on the next read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace AlraDex.LinkManager.ViewModels
{
    public sealed class LinkPreview : INotifyPropertyChanged
    {
        private readonly Func<IEnumerable<RvtLinkItemViewModel>> _shown;
        private readonly Func<IEnumerable<RvtLinkItemViewModel>> _all;
        private RvtLinkItemViewModel _focused;
        private RvtLinkItemViewModel _hovered;
        private LinkAction _action;
        private bool _batch;

        public LinkPreview(Func<IEnumerable<RvtLinkItemViewModel>> shown, Func<IEnumerable<RvtLinkItemViewModel>> all)
        {
            _shown = shown;
            _all = all;
        }

        public RvtLinkItemViewModel Item
        {
            get
            {
                // The hovered row wins. Otherwise the focused row is used while it is still in the
                // shown list, else the first shown row, or null when nothing is shown.
                if (_hovered != null)
                    return _hovered;
                var all = _shown().ToList();
                return _focused != null && all.Contains(_focused) ? _focused : all.FirstOrDefault();
            }
        }

        public LinkAction Action
        {
            get
            {
                var row = Item;
                // None and Add pass through even without a row. Every other action needs a row to
                // preview.
                switch (_action)
                {
                    case LinkAction.None: return LinkAction.None;
                    case LinkAction.Add: return LinkAction.Add;
                }
                if (row == null)
                    return LinkAction.None;
                // In batch mode an unchecked row previews nothing, except Repath when no row at
                // all is checked. For example, Hover(null, Repath) with zero checks still previews
                // Repath on the first shown row if that row can be repathed.
                if (_batch && !row.IsChecked)
                {
                    if (_action != LinkAction.Repath || _all().Any(i => i.IsChecked))
                        return LinkAction.None;
                }
                // Only Unload and Repath are checked against the row's abilities here; Reload and
                // Delete are not.
                if (_action == LinkAction.Unload && !row.CanUnload)
                    return LinkAction.None;
                if (_action == LinkAction.Repath && !row.CanRepath)
                    return LinkAction.None;
                return _action;
            }
        }

        public string Caption
        {
            get { return CaptionOf(Item?.StatusCategory, Action, _batch && _action != LinkAction.None); }
        }

        public static string CaptionOf(string status, LinkAction shown, bool batch)
        {
            switch (shown)
            {
                case LinkAction.Add:
                    return "«Добавить»: новая связь встанет туда, куда укажете в следующем окне.";
                case LinkAction.Unload:
                    return "«Выгрузить»: связь останется в проекте, её модель пропадёт с видов до перезагрузки.";
                case LinkAction.Reload:
                    return "«Перезагрузить»: модель заново прочитается из того же файла.";
                case LinkAction.Repath:
                    return "«Переписать пути»: связь будет читаться из другого файла, место связи не изменится.";
                case LinkAction.Delete:
                    return "«Удалить»: из проекта уйдут связь и все её экземпляры. "
                        + "Чтобы только скрыть модель, её выгружают.";
            }
            // Reached for None, since every other action has its own text. In batch mode every
            // non-null status gives the batch hint.
            switch (status)
            {
                case null: return "Связей в списке нет.";
                case "loaded": return batch ? BatchHint : "Связь загружена: модель на видах, путь к файлу цел.";
                case "unloaded": return batch ? BatchHint : "Связь выгружена: осталась в проекте, модели на видах нет.";
                case "notfound": return batch ? BatchHint : "Файла связи нет по пути: перезагрузка не поможет, нужен другой путь.";
                default: return batch ? BatchHint : "Связь не показана: например, закрыт её рабочий набор.";
            }
        }

        private const string BatchHint =
            "Кнопки сверху работают по отмеченным связям. Щелчок по связи на схеме отмечает её.";

        public void Focus(RvtLinkItemViewModel row)
        {
            // The same row by reference raises no events.
            if (ReferenceEquals(_focused, row))
                return;
            _focused = row;
            Refresh();
        }

        public void Hover(RvtLinkItemViewModel row, LinkAction action)
        {
            _hovered = action == LinkAction.None ? null : row;
            // Batch means a toolbar action hovered with no row. Add never counts as batch, and
            // action None clears both the hover and the batch flag.
            _batch = action != LinkAction.None && row == null && action != LinkAction.Add;
            _action = action;
            Refresh();
        }

        public void Refresh()
        {
            OnChanged(nameof(Item));
            OnChanged(nameof(Action));
            OnChanged(nameof(Caption));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
