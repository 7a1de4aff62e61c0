/*
 * Keeps the named presets of one tool key in FileKeyValues storage and exposes them as an
 * observable list with Save, Rename and Delete commands. The constructor loads the names and
 * restores the remembered selection without applying it. When Selected is set from outside, the
 * name is remembered under the tool key and the stored body is handed to the panel's apply
 * delegate, either directly or posted through RevitQueue. After changing storage, each command
 * calls Refresh to reload the names and then sets Selected with _applying raised, so the panel's
 * current configuration is not overwritten by its own save or rename.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Batching;
using AlraDex.Core.Views;

namespace App.Store
{
    // The named presets of one tool panel and the commands between them. The capture and apply
    // pair belongs to the panel; this owns the stored list, the prompts, and the name rules.
    public class PresetManager : INotifyPropertyChanged
    {
        private readonly string _toolKey;
        private readonly Func<string> _capture;
        private readonly Action<string> _apply;
        private readonly bool _applyInRevit;
        /// <summary>
        /// While true, the Selected setter updates and notifies but neither remembers the name nor
        /// applies the body. Every writer sets it inside try/finally so that a throwing
        /// PropertyChanged handler cannot leave it stuck.
        /// </summary>
        private bool _applying;
        private string? _selected;

        public PresetManager(string toolKey, Func<string> capture, Action<string> apply)
            : this(toolKey, capture, apply, false)
        {
        }

        // applyInRevit: presets are applied through the Revit dispatcher.
        public PresetManager(string toolKey, Func<string> capture, Action<string> apply, bool applyInRevit)
        {
            _toolKey = toolKey;
            _capture = capture;
            _apply = apply;
            _applyInRevit = applyInRevit;

            Presets = new ObservableCollection<string>();
            SaveCommand = new RelayCommand2(Save);
            // Rename and Delete are enabled only while a name is selected. Their enabled state
            // refreshes on the CommandManager requery, not on each change of Selected.
            RenameCommand = new RelayCommand2(Rename, o => !string.IsNullOrEmpty(_selected));
            DeleteCommand = new RelayCommand2(Delete, o => !string.IsNullOrEmpty(_selected));

            Refresh();

            // Seed without applying: restoring a preset here would overwrite the current
            // configuration.
            var last = FileKeyValues.ReadValue(_toolKey);
            // The remembered name is used only if it still matches a listed preset, ignoring case.
            // The stored spelling is assigned as it is, not the listed one.
            if (!string.IsNullOrEmpty(last) && Presets.Any(n => string.Equals(n, last, StringComparison.CurrentCultureIgnoreCase)))
            {
                _applying = true;
                try { Selected = last; }
                finally { _applying = false; }
            }
        }

        public Window? OwnerWindow { get; set; }
        public ObservableCollection<string> Presets { get; }
        public ICommand SaveCommand { get; }
        public ICommand RenameCommand { get; }
        public ICommand DeleteCommand { get; }

        public string? Selected
        {
            get { return _selected; }
            set
            {
                // The comparison is ordinal and case-sensitive, so going from 'default' to
                // 'Default' counts as a change and applies again.
                if (_selected == value) return;
                _selected = value;
                OnPropertyChanged(nameof(Selected));

                // A null or empty value clears the selection without writing storage or applying
                // anything.
                if (_applying || string.IsNullOrEmpty(value)) return;
                FileKeyValues.WriteValue(_toolKey, value);
                Apply(value);
            }
        }

        public bool HasPresets
        {
            get { return Presets.Count > 0; }
        }

        // Select the named preset; re-apply it when it is already selected.
        public void SelectPreset(string? name)
        {
            if (string.IsNullOrEmpty(name)) return;

            var existing = Presets.FirstOrDefault(n => string.Equals(n, name, StringComparison.CurrentCultureIgnoreCase));
            if (existing == null) return;

            // A name that differs only in case goes through the setter to pick the listed
            // spelling. An identical name would make the setter return early, so it is remembered
            // and applied here directly.
            if (!string.Equals(_selected, existing, StringComparison.Ordinal))
            {
                Selected = existing;
                return;
            }

            FileKeyValues.WriteValue(_toolKey, existing);
            Apply(existing);
        }

        // Bring a stored preset's body back and apply it, through Revit when the panel asks for it.
        private void Apply(string name)
        {
            // The body is found by exact key, unlike the case-insensitive matching used for
            // selection. A missing body does nothing, and exceptions from a direct apply are
            // swallowed.
            var body = FileKeyValues.ReadPairs(_toolKey).FirstOrDefault(p => p.Key == name).Value;
            if (body == null) return;

            if (!_applyInRevit)
            {
                try { _apply(body); }
                catch { }

                return;
            }

            // The posted lambda captures only locals, so it runs with this delegate and body even
            // if the manager changes later.
            var apply = _apply;
            AlraDex.Core.RevitQueue.Post(OwnerWindow, _ => apply(body), "Apply " + name + " (" + _toolKey + ")");
        }

        private void Refresh()
        {
            var names = FileKeyValues.ReadPairs(_toolKey).Select(p => p.Key).ToList();

            // Clearing and refilling keeps the same collection instance that bindings hold.
            // HasPresets is notified afterwards because it only reads Count.
            Presets.Clear();
            foreach (var name in names) Presets.Add(name);

            OnPropertyChanged(nameof(HasPresets));
        }

        private void Save(object? parameter)
        {
            var raw = NameInput.Ask(OwnerWindow, "Save preset", _selected, "Preset name");
            // A blank or cancelled name stops before capturing, and a throwing capture stops
            // silently. The name is stored as typed, without the trimming Rename does.
            if (string.IsNullOrWhiteSpace(raw)) return;

            string body;
            try { body = _capture(); }
            catch { return; }

            if (!FileKeyValues.AddOrReplace(_toolKey, raw, body))
            {
                TelretiaDialog.Message(OwnerWindow, DialogIssue("Preset could not be saved"), "Preset");
                return;
            }

            FileKeyValues.WriteValue(_toolKey, raw);
            Refresh();

            _applying = true;
            try { Selected = raw; }
            finally { _applying = false; }
        }

        private void Rename(object? parameter)
        {
            if (string.IsNullOrEmpty(_selected)) return;

            var raw = NameInput.Ask(OwnerWindow, "Rename preset", _selected, "Preset name");
            if (string.IsNullOrWhiteSpace(raw)) return;

            var name = raw!.Trim();
            // A rename that changes only case or spacing stops here: for example, ' wall ' trims
            // to 'wall', which matches a selected 'Wall'.
            if (string.Equals(name, _selected, StringComparison.CurrentCultureIgnoreCase)) return;

            switch (FileKeyValues.RenamePair(_toolKey, _selected!, name))
            {
                case RenameResult.NameTaken:
                    TelretiaDialog.Message(OwnerWindow, "A preset with that name already exists.", "Preset");
                    return;
                case RenameResult.Failed:
                    TelretiaDialog.Message(OwnerWindow, DialogIssue("Preset could not be renamed"), "Preset");
                    return;
                // Any other result reloads the list but leaves the remembered name and the
                // selection as they were.
                default:
                    Refresh();
                    break;
                case RenameResult.Ok:
                    FileKeyValues.WriteValue(_toolKey, name);
                    Refresh();

                    _applying = true;
                    try { Selected = name; }
                    finally { _applying = false; }
                    break;
            }
        }

        private void Delete(object? parameter)
        {
            if (string.IsNullOrEmpty(_selected)) return;
            if (!TelretiaDialog.Confirm(OwnerWindow, "Delete the preset '" + _selected + "'?", "Preset")) return;

            if (!FileKeyValues.RemovePair(_toolKey, _selected!))
            {
                TelretiaDialog.Message(OwnerWindow, DialogIssue("Preset could not be deleted"), "Preset");
                return;
            }

            // The remembered name and the selection are cleared before Refresh, so the reloaded
            // list is never paired with the deleted name.
            FileKeyValues.WriteValue(_toolKey, null);

            _applying = true;
            try { Selected = null; }
            finally { _applying = false; }

            Refresh();
        }

        private static string DialogIssue(string lead)
        {
            return lead + ".";
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}
