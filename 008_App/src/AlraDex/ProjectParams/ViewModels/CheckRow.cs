using System;
using System.ComponentModel;
using Autodesk.Revit.DB;
using AlraDex.ProjectParams.Services;

namespace AlraDex.ProjectParams.ViewModels
{
    /// <summary>
    /// Строка списка с флажком. Один класс для параметров и для категорий: у обоих
    /// одинаковое поведение, различаются только данные, которые за строкой лежат.
    ///
    /// Строка одна и та же между перечтениями файла: за ней стоит одна привязка XAML,
    /// поэтому строки обновляются на месте, а не пересоздаются. Иначе прокрутка и
    /// выделение слетали бы при каждом перечтении с диска.
    /// </summary>
    public class CheckRow : INotifyPropertyChanged
    {
        private bool _isChecked;
        private string _detail;

        public string Display { get; set; }

        public string Detail
        {
            get { return _detail; }
            set
            {
                // Skips the notification when unchanged so a reload with identical text does not
                // repaint the row.
                if (_detail == value) return;
                _detail = value;
                OnChanged("Detail");
            }
        }

        /// <summary>Всё, по чему режется поиск. Одна строка на всё, чтобы фильтр был дешёвым.</summary>
        public string SearchBlob { get; set; }

        /// <summary>Строка из файла общих параметров. Для строки категории не задана.</summary>
        public SharedParamItem Param { get; set; }

        /// <summary>Категория. Для строки параметра не задана.</summary>
        public Category Category { get; set; }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                OnChanged("IsChecked");
                // Toggled fires only on a real change and after PropertyChanged, so listeners
                // recount against the already-updated value.
                var handler = Toggled;
                if (handler != null) handler();
            }
        }

        /// <summary>Сообщение о том, что флажок переключили.</summary>
        public event Action Toggled;

        /// <summary>Подтягивает строку из свежего файла и не дёргает привязку зря.</summary>
        public void Update(SharedParamItem item)
        {
            // A null item leaves the row as it was instead of blanking it.
            if (item == null) return;
            Param = item;
            if (Display != item.Display)
            {
                Display = item.Display;
                OnChanged("Display");
            }
            // SearchBlob raises no notification: it is read only by the view filter, which is
            // refreshed separately.
            SearchBlob = item.SearchBlob;
            Detail = item.Detail;
        }

        public override string ToString()
        {
            return Display ?? string.Empty;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }
}
