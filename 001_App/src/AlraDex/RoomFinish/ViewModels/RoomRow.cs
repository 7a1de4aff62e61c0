/*
 * Wraps a Planning.RoomItem for the room list and exposes its text, its buildability and its ids
 * as plain numbers. Update swaps in a fresh item and ticks the row automatically the first time it
 * becomes buildable. Changes to IsChecked raise both PropertyChanged and the Toggled event.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Core.Elements;
using AlraDex.RoomFinish.Models;
using RoomItem = Planning.RoomItem;

namespace AlraDex.RoomFinish.ViewModels
{
    public class RoomRow : INotifyPropertyChanged
    {
        private RoomItem _item;
        private bool _isChecked;

        public override string ToString() => Display ?? string.Empty;

        public RoomItem Item
        {
            get => _item;
            private set
            {
                _item = value;
                // An empty property name tells bindings to refresh every property, because
                // Display, Detail, CanBuild and the keys all derive from Item.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
            }
        }

        public Room Room { get; set; }

        /// <summary>Ключ строки: по нему список видит, что помещение он уже показывал.</summary>
        public long Key => Item == null ? 0 : ElementIds.Number(Item.Id);

        /// <summary>Тот же room, другой id: переразмещён или пересоздан после отмены.</summary>
        public string RoomUid => Item == null ? null : Item.UniqueId;

        public long LevelKey => Item == null ? 0 : ElementIds.Number(Item.LevelId);

        public bool EverBuildable { get; private set; }

        public void Update(RoomItem item)
        {
            // The flag is read before the item changes, so the row ticks itself only on its first
            // switch to buildable. After that, a user's untick survives later updates. The item is
            // replaced even when it cannot be built, and EverBuildable never resets.
            var asNew = !EverBuildable;
            Item = item;
            if (!CanBuild) return;
            EverBuildable = true;
            if (asNew) IsChecked = true;
        }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                // Toggled fires only on a real change, after the PropertyChanged event.
                Toggled?.Invoke();
            }
        }

        public event System.Action Toggled;

        public string Display => Item == null ? string.Empty : Item.Display;

        public string Detail => Item == null ? string.Empty : Item.Detail;

        public bool CanBuild => Item != null && Item.CanBuild;

        public string SearchBlob => Display + " " + Detail;

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
