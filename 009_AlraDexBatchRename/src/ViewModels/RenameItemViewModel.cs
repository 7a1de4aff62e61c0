using System.ComponentModel;
using Autodesk.Revit.DB;
using AlraDex.BatchRename.Services;

namespace AlraDex.BatchRename.ViewModels {
	public class RenameItemViewModel : INotifyPropertyChanged {
		public RenameItemViewModel(ElementId id, string currentName, string extra) {
			// NewName starts equal to the current name, so a fresh row counts as unchanged until
			// the rules alter it.
			Id = id;
			_currentName = currentName;
			_extra = extra;
			NewName = currentName;
		}

		public ElementId Id { get; }
		public string CurrentName {
			get { return _currentName; }
		}
		public string Extra {
			get { return _extra; }
		}

		/// <summary>
		/// Refresh the element's current name and extra text from the model.
		/// Returns true if either of them changed.
		/// </summary>
		public bool Update(string currentName, string extra) {
			var changed = false;
			if (_currentName != currentName) {
				_currentName = currentName;
				OnChanged("CurrentName");
				// IsChanged compares NewName with CurrentName, so it must be re-raised whenever
				// the current name moves.
				OnChanged("IsChanged");
				OnChanged("SearchBlob");
				changed = true;
			}
			if (_extra != extra) {
				_extra = extra;
				OnChanged("Extra");
				OnChanged("SearchBlob");
				changed = true;
			}
			return changed;
		}

		/// <summary>
		/// The row's checkbox: whether this element takes part in the renaming. On by default.
		/// </summary>
		public bool IsChecked {
			get { return _isChecked; }
			set {
				if (_isChecked != value) {
					_isChecked = value;
					OnChanged("IsChecked");
					OnChanged("IsChanged");
				}
			}
		}

		public string NewName {
			get { return _newName; }
			set {
				if (_newName == value) return;
				_newName = value;
				OnChanged("NewName");
				OnChanged("IsChanged");
			}
		}

		public bool IsChanged {
			// An unchecked row never counts as changed, even when its new name differs.
			get { return IsChecked && NewName != CurrentName; }
		}

		/// <summary>
		/// What's wrong with the new name, if anything.
		/// </summary>
		public NameProblem Problem {
			get { return _problem; }
			set {
				if (_problem == value) return;
				_problem = value;
				OnChanged("Problem");
				OnChanged("HasProblem");
				OnChanged("ProblemText");
			}
		}

		public bool HasProblem {
			get { return _problem != NameProblem.None; }
		}

		public string ProblemText {
			get { return Services.RenameService.Describe(_problem); }
		}

		/// <summary>
		/// Name and extra text together, for the search box.
		/// </summary>
		public string SearchBlob {
			// Null parts become empty strings, so the blob always holds at least the single space.
			get { return (CurrentName ?? string.Empty) + " " + (Extra ?? string.Empty); }
		}

		public event PropertyChangedEventHandler PropertyChanged;
		void OnChanged(string name) {
			var handler = PropertyChanged;
			if (handler != null) handler(this, new PropertyChangedEventArgs(name));
		}

		string _currentName;
		string _extra;
		bool _isChecked = true;
		string _newName;
		NameProblem _problem;
	}
}
