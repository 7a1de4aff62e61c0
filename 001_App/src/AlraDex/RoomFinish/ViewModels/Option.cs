using System.ComponentModel;

namespace AlraDex.RoomFinish.ViewModels
{
    /// <summary>
    /// Значение с подписью для выпадающих списков.
    /// </summary>
    public class Option<T> : INotifyPropertyChanged
    {
        private string _display;

        public Option(T value, string display)
        {
            Value = value;
            _display = display;
        }

        public T Value { get; set; }

        /// <summary>
        /// Подпись меняется без пересборки ItemsSource: список держит тот
        /// же объект и слушает PropertyChanged(Display).
        /// </summary>
        public string Display
        {
            get => _display;
            set
            {
                // Equal text returns early, so no change notification is sent.
                if (_display == value) return;
                _display = value;
                PropertyChanged?.Invoke(
                    this,
                    new PropertyChangedEventArgs(nameof(Display)));
            }
        }

        /// <summary>
        /// Lets a list without an item template show the caption.
        /// </summary>
        public override string ToString() => Display;

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
