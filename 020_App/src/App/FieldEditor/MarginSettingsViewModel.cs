namespace App.FieldEditor
{
	using System;
	using System.ComponentModel;
	using System.Windows.Input;
	using AlraDex.Core.Views;

	/// <summary>
	/// View model of the section-box settings window: the single global
	/// margin. Saving persists it and tells the window to close. Values are
	/// validated before saving.
	/// </summary>
	public class MarginSettingsViewModel : INotifyPropertyChanged
    {
        private string _marginText;

		public MarginSettingsViewModel()
		{
			// The box opens with the saved value, not the default.
			_marginText = MillimetreInput.FormatMillimetres(MillimetreInput.LoadSavedMillimetres());
			SaveCommand = new UiCommand(this.OnSave, this.CanExecuteSave);
			ResetCommand = new UiCommand(this.OnReset, null);
		}

        /// <summary>Raised when the user saves and the window should close.</summary>
        public event Action Saved;

        /// <summary>Saves the margin and closes the window.</summary>
        public ICommand SaveCommand { get; }

        /// <summary>Restores the default margin in the box; not saved until Save.</summary>
        public ICommand ResetCommand { get; }

        public string Hint
		{
			get { return TextData.StringTable.Text048(); }
		}

        /// <summary>Margin as typed, in millimetres.</summary>
        public string MarginText
        {
            get { return _marginText; }
            set
            {
                // The three notifications and the requery keep Note, CanSave and the Save button
                // in step with each keystroke.
                if (_marginText == value) { return; }
                _marginText = value;
                this.OnPropertyChanged(TextData.StringTable.Text049());
                this.OnPropertyChanged(TextData.StringTable.Text050());
                this.OnPropertyChanged(TextData.StringTable.Text051());
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>True when the typed margin is a number saving accepts.</summary>
        public bool CanSave
		{
			// Saving needs a value that parses; Note reports ValidateMillimetres separately.
			get { return MillimetreInput.ParseMillimetres(_marginText).HasValue; }
		}

        /// <summary>Validation message for the typed margin, or a note on it.</summary>
        public string Note
		{
			get
			{
				var error = MillimetreInput.ValidateMillimetres(_marginText);
				if (error != null)
				{
					return error;
				}

				var margin = MillimetreInput.ParseMillimetres(_marginText);
				// A non-zero margin shows the note built around the 500 mm default; zero gets its
				// own text.
				if (margin != 0)
				{
					return TextData.StringTable.Text052() + MillimetreInput.FormatMillimetres(500d)
						+ TextData.StringTable.Text053();
                }

                return TextData.StringTable.Text054();
			}
		}

        private void Save()
        {
            var margin = MillimetreInput.ParseMillimetres(_marginText);
            // Save works only with a parsed value, even if the command is invoked directly.
            if (margin == null) { return; }

            // When saving fails, Saved is not raised, so the window stays open with the typed
            // text.
            if (!MillimetreInput.SaveMillimetres(margin.Value))
            {
                TelretiaDialog.Message(null, TextData.StringTable.Text055(), TextData.StringTable.Text056());
                return;
            }

            Saved?.Invoke();
        }

		public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }

        private void OnSave(object param)
        {
            this.Save();
        }

        private bool CanExecuteSave(object param)
		{
			return CanSave;
		}

		private void OnReset(object param)
		{
			// 500 mm, the same default the Note names; only the text changes until Save.
			MarginText = MillimetreInput.FormatMillimetres(500d);
		}
	}
}
