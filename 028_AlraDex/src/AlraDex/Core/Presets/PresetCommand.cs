using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.UI;
using AlraDex.Core.Views;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace AlraDex.Core.Presets
{
    // Small command for the preset bar's three buttons. CanExecute enables Delete/Rename
    // only when something is actually selected.
    internal class PresetCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;
        public PresetCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }
        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }
        public void Execute(object parameter)
        {
            _execute(parameter);
        }
        public event EventHandler CanExecuteChanged
        {
            // Tied to WPF's requery, so Rename/Delete re-enable only when CommandManager
            // re-queries, not at the moment _selected changes.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }

    // Backing logic for one tool's preset bar: list, save/rename/delete buttons, and the
    // actual apply. Locked in to ONE tool key.
    public class PresetBarViewModel : INotifyPropertyChanged
    {
        private readonly string _toolKey;
        private readonly Func<string> _capture;
        private readonly Action<string> _apply;
        private readonly bool _applyInRevit;
        private bool _applying;
        private string _selected;

        // applyInRevit = true for presets whose apply reads/writes Revit state and therefore
        // must run through RevitQueue rather than directly.
        public PresetBarViewModel(string toolKey, Func<string> capture, Action<string> apply)
            : this(toolKey, capture, apply, false)
        {
        }

        public PresetBarViewModel(string toolKey, Func<string> capture, Action<string> apply, bool applyInRevit)
        {
            _toolKey = toolKey;
            _capture = capture;
            _apply = apply;
            _applyInRevit = applyInRevit;
            Presets = new ObservableCollection<string>();
            SaveCommand = new PresetCommand(delegate { Save(); });
            RenameCommand = new PresetCommand(delegate { Rename(); }, delegate { return !string.IsNullOrEmpty(_selected); });
            DeleteCommand = new PresetCommand(delegate { Delete(); }, delegate { return !string.IsNullOrEmpty(_selected); });
            Reload();

            // Restore the last selected preset SILENTLY - the suppress flag keeps the
            // selection from applying the preset on construction.
            string last = PresetStore.LoadLast(_toolKey);
            // Only a name still present in the list is restored; a deleted or renamed preset
            // leaves the bar with nothing selected.
            if (!string.IsNullOrEmpty(last) && Presets.Any(delegate (string n) { return string.Equals(n, last, StringComparison.CurrentCultureIgnoreCase); }))
            {
                _applying = true;
                try { Selected = last; } finally { _applying = false; }
            }
        }

        // The host window, used as the owner of the Revit-side apply and of the
        // save/rename/delete prompts and dialogs.
        public Window OwnerWindow { get; set; }

        // Items the combobox shows. Mirrors PresetStore.Load's names, refreshed after every
        // save/rename/delete.
        public ObservableCollection<string> Presets { get; private set; }

        // Creates a new preset, or overwrites an existing one with the SAME (trimmed,
        // case-insensitive) name - saving under an existing name IS the overwrite.
        public ICommand SaveCommand { get; private set; }

        // Renames the CURRENTLY SELECTED preset only. Refuses a target name that already
        // belongs to a different preset.
        public ICommand RenameCommand { get; private set; }

        public ICommand DeleteCommand { get; private set; }

        // The current preset. Setting it from the combobox remembers and applies it.
        public string Selected
        {
            get { return _selected; }
            set
            {
                // Ordinal equality: re-picking the same item does not apply again, which is why
                // SelectAndApply exists.
                if (_selected == value) return;
                _selected = value;
                OnChanged("Selected");
                // Programmatic selections set _applying so they do not apply the preset.
                if (_applying || string.IsNullOrEmpty(value)) return;
                // Stored before applying, so the choice is remembered even when the apply fails or
                // runs later on the queue.
                PresetStore.SaveLast(_toolKey, value);
                ApplyNamed(value);
            }
        }

        public bool HasPresets
        {
            get { return Presets.Count > 0; }
        }

        // Selects the named preset and applies it. Unlike a user selection, this applies even
        // when the name matches the already-selected item.
        public void SelectAndApply(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            string match = Presets.FirstOrDefault(delegate (string n) { return string.Equals(n, name, StringComparison.CurrentCultureIgnoreCase); });
            if (match == null) return;
            // A different item goes through the setter, which already saves and applies, so
            // returning avoids doing it twice.
            if (!string.Equals(_selected, match, StringComparison.Ordinal)) { Selected = match; return; }
            PresetStore.SaveLast(_toolKey, match);
            ApplyNamed(match);
        }

        private void ApplyNamed(string name)
        {
            // Matched by exact key, which works because names come from the same Load list; a
            // preset removed meanwhile yields null and nothing is applied.
            string body = PresetStore.Load(_toolKey).FirstOrDefault(delegate (KeyValuePair<string, string> p) { return p.Key == name; }).Value;
            if (body == null) return;
            // Exceptions from a direct apply are swallowed so a bad preset body cannot break the
            // combobox.
            if (!_applyInRevit) { try { _apply(body); } catch { } return; }
            // Revit-touching preset: posted through RevitQueue instead of running here.
            var owner = OwnerWindow;
            // Copied to locals so the posted work uses the owner and apply captured now, even if
            // OwnerWindow changes before it runs.
            var apply = _apply;
            RevitQueue.Post(owner, delegate (UIApplication app) { apply(body); }, "пресет «" + name + "» (" + _toolKey + ")");
        }

        private void Reload()
        {
            var names = PresetStore.Load(_toolKey).Select(delegate (KeyValuePair<string, string> p) { return p.Key; }).ToList();
            Presets.Clear();
            foreach (var n in names) Presets.Add(n);
            OnChanged("HasPresets");
        }

        private void Save()
        {
            string typed = NameInput.Ask(OwnerWindow, "Имя пресета. Существующий с таким же именем будет перезаписан.", _selected, "AlraDex: сохранить пресет");
            if (string.IsNullOrWhiteSpace(typed)) return;
            string body;
            try { body = _capture(); }
            catch { return; }
            // The store trims the name and replaces any case-insensitive match, so the stored key
            // may differ from typed in spacing.
            PresetStore.Save(_toolKey, typed, body);
            PresetStore.SaveLast(_toolKey, typed);
            Reload();
            // Set the combobox WITHOUT applying - the user just saved it themselves, there
            // is nothing to apply; the suppress flag keeps Selected from doing that.
            _applying = true;
            // If typed differs from the stored name in spaces, no list item matches exactly and
            // the combobox may show no selection.
            try { Selected = typed; } finally { _applying = false; }
        }

        private void Rename()
        {
            if (string.IsNullOrEmpty(_selected)) return;
            string typed = NameInput.Ask(OwnerWindow, "Новое имя пресета.", _selected, "AlraDex: переименовать пресет");
            if (string.IsNullOrWhiteSpace(typed)) return;
            string name = typed.Trim();
            // A change in case only is treated as no change and returns without renaming.
            if (string.Equals(name, _selected, StringComparison.CurrentCultureIgnoreCase)) return;
            if (!PresetStore.Rename(_toolKey, _selected, name))
            {
                TelretiaDialog.Message(OwnerWindow, "Пресет с таким именем уже есть.", "AlraDex");
                return;
            }
            PresetStore.SaveLast(_toolKey, name);
            Reload();
            _applying = true;
            try { Selected = name; } finally { _applying = false; }
        }

        private void Delete()
        {
            if (string.IsNullOrEmpty(_selected)) return;
            if (!TelretiaDialog.Confirm(OwnerWindow, "Удалить пресет «" + _selected + "»?", "AlraDex")) return;
            PresetStore.Delete(_toolKey, _selected);
            // Cleared before the selection change so a deleted name is never restored on the next
            // open.
            PresetStore.SaveLast(_toolKey, null);
            _applying = true;
            try { Selected = null; } finally { _applying = false; }
            // Reloaded after clearing the selection so the combobox never holds a name no longer
            // in the list.
            Reload();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string name)
        {
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
    }
}
