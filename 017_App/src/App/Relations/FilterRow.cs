using System.Linq;
using App.Model;


namespace App.Relations
{
	// 017's table: App.Strings (025's) would be found first inside App.
	using Strings = global::Strings;

	public sealed class FilterRow : System.ComponentModel.INotifyPropertyChanged
	{
		private readonly FilterViewModel _owner;

		private LabeledValue<ElementField> _field;

		private LabeledValue<FilterOperator> _op;

		private string _value;

		private bool _filling;

		public System.Collections.ObjectModel.ObservableCollection<LabeledValue<FilterOperator>> Ops { get; } = new System.Collections.ObjectModel.ObservableCollection<LabeledValue<FilterOperator>>();


		public System.Collections.ObjectModel.ObservableCollection<string> Suggestions { get; } = new System.Collections.ObjectModel.ObservableCollection<string>();


		public FilterRow(FilterViewModel owner, FilterRule rule)
		{
			_owner = owner;
			_field = owner.Field(rule.Field);
			_value = rule.Value ?? string.Empty;
			FillOperators(rule.Op);
			FillSuggestions();
			RemoveCommand = new AlraDex.Core.Views.UiCommand((System.Action<object>)Remove, (System.Predicate<object>)null);
		}

		public System.Windows.Input.ICommand RemoveCommand { get; }

		public LabeledValue<ElementField> Field
		{
			get
			{
				return _field;
			}
			set
			{
				if (value != null && value != _field)
				{
					_field = value;
					// Passes the current operator so a field change keeps it when the new field
					// also offers it.
					FillOperators((_op != null) ? _op.Value : default(FilterOperator));
					FillSuggestions();
					OnPropertyChanged(Strings.StringTable.GetString531());
					OnPropertyChanged(Strings.StringTable.GetString532());
					OnPropertyChanged(Strings.StringTable.GetString533());
					OnPropertyChanged(Strings.StringTable.GetString534());
					_owner.Refresh();
				}
			}
		}

		public LabeledValue<FilterOperator> Op
		{
			get
			{
				return _op;
			}
			set
			{
				if (!_filling && value != null && value != _op)
				{
					_op = value;
					OnPropertyChanged(Strings.StringTable.GetString532());
					OnPropertyChanged(Strings.StringTable.GetString533());
					OnPropertyChanged(Strings.StringTable.GetString534());
					_owner.Refresh();
				}
			}
		}

		public string Value
		{
			get
			{
				return _value;
			}
			set
			{
				value = value ?? string.Empty;
				if (!(_value == value))
				{
					_value = value;
					OnPropertyChanged(Strings.StringTable.GetString535());
					OnPropertyChanged(Strings.StringTable.GetString534());
					_owner.Refresh();
				}
			}
		}

		public bool ValueVisible => FieldCatalog.RequiresValue(_op.Value);

		public string Problem
		{
			get
			{
				// Only numeric fields whose operator takes a value are checked. Anything else
				// reports no problem.
				if (!FieldCatalog.IsNumeric(_field.Value) || !FieldCatalog.RequiresValue(_op.Value))
				{
					return null;
				}
				if (string.IsNullOrWhiteSpace(_value))
				{
					return Strings.StringTable.GetString536();
				}
				if (!DimensionFormatter.TryParseDouble(_value, out var parsed))
				{
					return Strings.StringTable.GetString537() + _value + Strings.StringTable.GetString538();
				}
				return null;
			}
		}

		public FilterRule ToClause()
		{
			return new FilterRule
			{
				Field = _field.Value,
				Op = _op.Value,
				Value = _value
			};
		}

		private void FillOperators(FilterOperator wanted)
		{
			// While the list is cleared and refilled, the Op setter ignores writes, so selection
			// changes pushed by a bound list cannot overwrite _op or notify the owner.
			_filling = true;
			try
			{
				Ops.Clear();
				foreach (FilterOperator op in FieldCatalog.GetOperatorsFor(_field.Value))
				{
					LabeledValue<FilterOperator> item = new LabeledValue<FilterOperator>(op, FieldCatalog.GetOperatorLabel(op));
					Ops.Add(item);
				}
				// The wanted operator is kept if the new field offers it, else the first one is
				// taken. First throws if the field has no operators.
				_op = Ops.FirstOrDefault(s => s.Value == wanted) ?? Ops.First();
			}
			finally
			{
				_filling = false;
			}
		}

		private void FillSuggestions()
		{
			Suggestions.Clear();
			// At most 200 distinct values are offered.
			foreach (string item in FilterSet.GetDistinctValues(_owner.Infos, _field.Value, 200))
			{
				Suggestions.Add(item);
			}
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
		{
			this.PropertyChanged?.Invoke((object)this, new System.ComponentModel.PropertyChangedEventArgs(name));
		}

		private void Remove(object parameter)
		{
			_owner.Remove(this);
		}

	}
}
