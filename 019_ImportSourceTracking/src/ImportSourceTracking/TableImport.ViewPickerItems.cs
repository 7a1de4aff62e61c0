/*
 * Wraps one imported view, or a draft placeholder for a table not yet created, as a bindable list
 * item. The owner view model can veto a user selection before it takes effect. It is also told
 * after the selection or the validation status changes. Fill copies name, kind and source record
 * from a table entry and raises change notifications. It resets the status to Unknown when the
 * record object differs. Display texts such as SourceText and UpdatedText are recomputed on every
 * read from the current record.
 */
using System.ComponentModel;
using App.Strings;
using AlraDex.TableImport.Models;
using IImportOwner = AlraDex.TableImport.ViewModels.TableImportViewModel;
using ViewEntry = AlraDex.TableImport.ViewModels.TableEntry;

namespace ImportSourceTracking {
	public sealed class ImportViewItem : INotifyPropertyChanged {
		/// <summary>
		/// IsDraft compares against this key, so a real entry with key -1 would be treated as a
		/// draft.
		/// </summary>
		public const long DraftKey = -1L;
		public const string DraftName = "Новая таблица";

		private readonly IImportOwner _owner;
		private string _name;
		private ImportViewKind _kind;
		private ImportRecord _link;
		private bool _selected;
		private bool _active;
		private ValidationStatus _status = ValidationStatus.Unknown;
		private ImportViewItem(IImportOwner owner, long key) {
			_owner = owner;
			Key = key;
		}
		/// <summary>
		/// binding must not be null, because its Key is read before Fill's null check.
		/// </summary>
		internal static ImportViewItem Of(IImportOwner owner, ViewEntry binding ) {
			var item = new ImportViewItem(owner, binding.Key);
			item.Fill(binding);
			return item;
		}
		internal static ImportViewItem Draft(IImportOwner owner) {
			// Only the name is set, so UpdatedText is empty, SourceText shows a fixed StringTable
			// text, and KindLabel and StatusText return empty because of IsDraft.
			var draft = new ImportViewItem(owner, DraftKey) { _name = StringTable.LoadString265() };
			return draft;
		}
		public event PropertyChangedEventHandler PropertyChanged;
		public long   Key     { get; }
		public bool   IsDraft => Key == DraftKey;
		// ---- свойства привязки (внутреннее изменение через ApplySource) ----
		public string         Name => _name;
		public ImportViewKind Kind => _kind;
		public string KindLabel => IsDraft ? string.Empty : KindToText(_kind);
		public ImportRecord   Link => _link;
		public ValidationStatus Status => _status;
		// ---- свойства представления ----
		public string SourceText {
			get {
				if (IsDraft || _link == null) return IsDraft ? StringTable.LoadString266() : string.Empty;
				var file = string.IsNullOrEmpty(_link.FilePath) ? string.Empty : System.IO.Path.GetFileName( _link.FilePath );
				// Only the file name is shown, not its folder. Empty parts are dropped before
				// joining, so a record with only a sheet name yields just that name.
				var parts = new[] { file, _link.SheetName, _link.Range };
				return string.Join(StringTable.LoadString180(), System.Array.FindAll(parts, p => !string.IsNullOrEmpty(p)));
			}
		}
		public string UpdatedText {
			get {
				// DateTime.MinValue marks a record with no import time. Otherwise the value is
				// converted with ToLocalTime and formatted with a StringTable pattern in the
				// current culture.
				if (_link == null || _link.ImportedUtc == System.DateTime.MinValue) return string.Empty;
				return StringTable.LoadString267() + _link.ImportedUtc.ToLocalTime().ToString(StringTable.LoadString268(), System.Globalization.CultureInfo.CurrentCulture);
			}
		}
		// ---- свойства выбора/панели ----
		public bool IsSelected {
			get => _selected;
			set {
				// Setting the same value does nothing, so no owner callback runs.
				if (_selected == value) return;
				// владелец может отклонить выбор — тогда привязка возвращается к прежнему значению
				if (_owner != null && !_owner.AcceptSelection(this, value)) { Notify(StringTable.LoadString269()); return; }
				_selected = value;
				Notify(StringTable.LoadString269());
				// The owner hears of the change only after the new value is stored and announced.
				_owner?.SelectionChanged();
			}
		}
		public bool IsActiveView {
			get => _active;
			internal set {
				if (_active == value) return;
				_active = value;
				Notify(StringTable.LoadString270());
			}
		}

		/// <summary>Строка поиска: имя+вид+источник+лист. Считается при обращении.</summary>
		internal string SearchBlob => (_name + StringTable.LoadString246() + KindLabel + StringTable.LoadString246() + (_link?.FilePath ?? string.Empty) + StringTable.LoadString246() + (_link?.SheetName ?? string.Empty)).ToLowerInvariant();

		/// <summary>
		/// Raises the same notification as IsSelected, but skips the owner's approval and the
		/// SelectionChanged callback.
		/// </summary>
		internal void SetSelected(bool value) {
			if (_selected == value) return;
			_selected = value;
			Notify(StringTable.LoadString269());
		}
		/// <summary>
		/// Raises the selection notification without changing any state.
		/// </summary>
		internal void Announce() => Notify(StringTable.LoadString269());
		/// <summary>
		/// A null entry is ignored. The six notifications are raised on every call, even when
		/// nothing changed. The record is compared by reference, so a new but equal record object
		/// also resets the status.
		/// </summary>
		internal void Fill(ViewEntry binding) {
			if (binding == null) return;
			bool linkChanged = !ReferenceEquals(_link, binding.Link);
			_name = binding.Name;
			_kind = binding.Kind;
			_link = binding.Link;
			Notify(StringTable.LoadString271());
			Notify(StringTable.LoadString272());
			Notify(StringTable.LoadString273());
			Notify(StringTable.LoadString274());
			Notify(StringTable.LoadString275());
			Notify(StringTable.LoadString276());
			if (linkChanged) SetStatus(ValidationStatus.Unknown);   // новая/обновлённая связка — статус ещё не проверен
		}
		/// <summary>
		/// Nothing happens if the status is unchanged. Otherwise two notifications are raised and
		/// the owner's StatusesChanged is called.
		/// </summary>
		public void SetStatus(ValidationStatus value) {
			if (_status == value) return;
			_status = value;
			Notify(StringTable.LoadString277());
			Notify(StringTable.LoadString278());
			_owner?.StatusesChanged();
		}
		/// <summary>
		/// Any status other than Ok, Changed or Missing, including Unknown, maps to the last text.
		/// </summary>
		public static string StatusWord(ValidationStatus status) => status switch {
			ValidationStatus.Ok      => StringTable.LoadString279(),
			ValidationStatus.Changed => StringTable.LoadString280(),
			ValidationStatus.Missing => StringTable.LoadString281(),
			_                        => StringTable.LoadString282(),
		};
		public string StatusText => IsDraft ? string.Empty : StatusWord(_status);
		/// <summary>
		/// Kinds other than Legend and Schedule fall back to the last text.
		/// </summary>
		public static string KindToText(ImportViewKind kind) => kind switch {
			ImportViewKind.Legend   => StringTable.LoadString283() ,
			ImportViewKind.Schedule => StringTable.LoadString125() ,
			_                       => StringTable.LoadString284() ,
		};
		public override string ToString() => _name;
		private void Notify([System.Runtime.CompilerServices.CallerMemberName] string name = null)
			=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}
}
