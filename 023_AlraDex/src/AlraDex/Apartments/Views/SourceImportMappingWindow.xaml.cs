/*
 * A dialog that maps spreadsheet columns to a fixed list of fields for import. The constructor
 * fills the sheet list from the workbook and builds one label-and-text-box row per field. It then
 * selects a sheet, which triggers Recalculate. Later edits to a column box and sheet changes also
 * call Recalculate, which validates inputs through CheckColumns and refreshes the row count and an
 * eight-row preview. Ok_Click validates once more and stores the sheet, start row and column
 * indexes in Result, which Ask returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AlraDex.Apartments.Models;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;
using AlraDex.Core.Xlsx;
using AlraDex.Apartments.Services;

namespace AlraDex.Apartments.Views;

public partial class SourceImportMappingWindow : Window
{
	private readonly string _path;

	/// <summary>
	/// Field names in display order; index i also names the i-th entry of _columnBoxes and of the
	/// returned column list.
	/// </summary>
	private readonly string[] _fields;

	private readonly List<TextBox> _columnBoxes = [];

	/// <summary>
	/// A cache for the sheet named in _cellsSheet; switching sheets replaces it rather than adding
	/// to it.
	/// </summary>
	private Dictionary<(int Row, string Column), string> _cells;

	private string _cellsSheet;

	private const int StartRowMax = 1000000;

	public SourceImportMapping Result { get; private set; }

	private SourceImportMappingWindow(string path, string tableTitle, string[] fields, SourceImportMapping initial)
	{
		AlraDex.Core.Themes.ThemeManager.EnsureInitialized();
		InitializeComponent();
		_path = path;
		_fields = fields;

		TitleText.Text = LocalizedText.Messages.aC() + tableTitle;
		Title = LocalizedText.Messages.ac();
		try
		{
			Icon = (ImageSource)global::Apartments.Core.PlanIconFactory.CreatePlanIcon(32);
		}
		catch
		{
		}

		foreach (var sheetName in SourceExcel.SheetNames(path))
		{
			SheetCombo.Items.Add(sheetName);
		}

		// A saved sheet is reused only if the workbook still has it. Otherwise the first sheet is
		// used, or null for a workbook with none.
		var sheet = initial != null && !string.IsNullOrWhiteSpace(initial.Sheet) && SheetCombo.Items.Contains(initial.Sheet) ? initial.Sheet : SheetCombo.Items.Cast<string>().FirstOrDefault();
		// Rows are built before the sheet is selected, because selecting raises SelectionChanged
		// and Recalculate reads the column boxes.
		BuildFieldRows(sheet, initial);
		if (sheet != null)
		{
			SheetCombo.SelectedItem = sheet;
		}
		else
		{
			// With no sheet nothing raises SelectionChanged, so the OK button and error text are
			// set here directly.
			Recalculate();
		}
	}

	/// <summary>Honours a saved mapping when it still has every column, guesses from the sheet otherwise.</summary>
	private void BuildFieldRows(string sheetForGuess, SourceImportMapping initial)
	{
		IReadOnlyList<int> guessed = null;
		// The default of 2 applies when there is no saved mapping or its start row is zero or
		// negative.
		var startRow = initial is { StartRow: > 0 } ? initial.StartRow : 2;
		StartRowBox.Text = startRow.ToString(CultureInfo.CurrentCulture);
		// For example, three fields with a saved list of two columns discard the whole saved list
		// and guess instead.
		var useSaved = initial is { Columns: { } columns } && columns.Count == _fields.Length;
		if (!useSaved && sheetForGuess != null)
		{
			guessed = SourceExcel.GuessColumns(_path, sheetForGuess, _fields);
		}

		for (var i = 0; i < _fields.Length; i++)
		{
			var grid = new Grid
			{
				Margin = new Thickness(0, i == 0 ? 4 : 6, 0, 0)
			};
			grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new() { Width = new(90) });
			var textBlock = new TextBlock
			{
				Text = _fields[i],
				VerticalAlignment = VerticalAlignment.Center,
				TextTrimming = TextTrimming.CharacterEllipsis
			};
			Grid.SetColumn(textBlock, 0);
			// The saved column is used first, then the guessed one, and otherwise the field's own
			// position when there is no sheet to guess from.
			var columnName = useSaved ? SourceExcel.ColumnLetters(initial.Columns[i]) : guessed != null ? SourceExcel.ColumnLetters(guessed[i]) : SourceExcel.ColumnLetters(i);
			TextBox textBox = new()
			{
				Text = columnName,
				HorizontalContentAlignment = HorizontalAlignment.Right
			};
			// This is hooked after Text is set, so building rows does not call Recalculate once
			// per box.
			textBox.TextChanged += Mapping_Changed;
			Grid.SetColumn(textBox, 1);
			_columnBoxes.Add(textBox);
			grid.Children.Add(textBlock);
			grid.Children.Add(textBox);
			FieldsPanel.Children.Add(grid);
		}
	}

	/// <summary>The dialog's whole answer: the sheet to read, which row to start at, and the 0-based column for each known field. Null when cancelled.</summary>
	public static SourceImportMapping Ask(Window owner, string path, string tableTitle, string[] fields, SourceImportMapping initial)
	{
		SourceImportMappingWindow window = new(path, tableTitle, fields, initial)
		{
			Owner = owner
		};
		return window.ShowDialog() == true ? window.Result : null;
	}

	private void SheetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => Recalculate();

	private void Mapping_Changed(object sender, TextChangedEventArgs e) => Recalculate();

	/// <summary>Only goes back to the file when the sheet is not the one already read.</summary>
	private Dictionary<(int Row, string Column), string> Cells(string sheet)
	{
		if (string.IsNullOrEmpty(sheet))
		{
			return null;
		}

		if (!string.Equals(sheet, _cellsSheet, StringComparison.Ordinal))
		{
			_cells = XlsxReader.ReadSheet(_path, sheet, out _);
			_cellsSheet = sheet;
		}

		return _cells;
	}

	private void Recalculate()
	{
		var columns = CheckColumns();
		var sheet = SheetCombo.SelectedItem as string;
		if (string.IsNullOrEmpty(sheet))
		{
			RowCountText.Text = string.Empty;
			PreviewList.Items.Clear();
			return;
		}

		var cells = Cells(sheet);
		var startRow = StartRow(out _);
		var maxRow = SourceExcel.LastRow(_path, sheet);
		// For example, a last row of 40 with a start row of 50 shows the count followed by an
		// extra suffix. A last row of 0 shows a separate message.
		RowCountText.Text = maxRow == 0 ? LocalizedText.Messages.aE() : LocalizedText.Messages.aD() + maxRow + (startRow > maxRow ? LocalizedText.Messages.ad() : string.Empty);
		PreviewList.Items.Clear();
		foreach (var item in SourceExcel.Preview(_path, sheet, startRow, columns, 8))
		{
			PreviewList.Items.Add(item);
		}

		if (PreviewList.Items.Count == 0)
		{
			PreviewList.Items.Add(LocalizedText.Messages.ae());
		}
	}

	private List<int> CheckColumns()
	{
		List<int> list = [];
		// A start-row problem becomes the reported error ahead of any column error.
		StartRow(out var startRowProblem);
		var error = startRowProblem;
		if (StartRowBox != null)
		{
			if (startRowProblem != null)
			{
				StartRowBox.SetResourceReference(Control.BorderBrushProperty, LocalizedText.Messages.aF());
			}
			else
			{
				StartRowBox.ClearValue(Control.BorderBrushProperty);
			}
		}

		for (var i = 0; i < _columnBoxes.Count; i++)
		{
			var textBox = _columnBoxes[i];
			string columnError;
			if (!ParseColumn(textBox.Text, out var column))
			{
				columnError = LocalizedText.Messages.af() + (textBox.Text ?? string.Empty).Trim() + LocalizedText.Messages.aG() + _fields[i] + LocalizedText.Messages.ag();
				column = -1;
			}
			else
			{
				columnError = i == 0 && column < 0 ? LocalizedText.Messages.aH() + _fields[0] + LocalizedText.Messages.ah() : null;
			}

			if (columnError != null)
			{
				textBox.SetResourceReference(Control.BorderBrushProperty, LocalizedText.Messages.aF());
				// Only the first error reaches the message line, but every bad box gets the error
				// border.
				error ??= columnError;
			}
			else
			{
				textBox.ClearValue(Control.BorderBrushProperty);
			}

			// The value is added even on failure, as -1, so position i keeps matching _fields[i].
			list.Add(column);
		}

		if (MappingError != null)
		{
			MappingError.Text = error ?? string.Empty;
			MappingError.Visibility = error != null ? Visibility.Visible : Visibility.Collapsed;
		}

		if (OkButton != null)
		{
			OkButton.IsEnabled = error == null && SheetCombo.SelectedItem is string;
		}

		return list;
	}

	/// <summary>1 based, the way the user refers to a spreadsheet row. Out of range or not a number comes back as 2 with message saying why.</summary>
	private int StartRow(out string problem)
	{
		problem = null;
		if (StartRowBox == null)
		{
			return 2;
		}

		// The text is trimmed and parsed with the current culture. For example, " 7 " gives 7,
		// while "0" or "1000001" yields the problem message and a returned 2.
		problem = int.TryParse((StartRowBox.Text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var row) && row >= 1 && row <= StartRowMax
			? null : LocalizedText.Messages.aI();
		return problem == null ? row : 2;
	}

	private void Ok_Click(object sender, RoutedEventArgs e)
	{
		var sheet = SheetCombo.SelectedItem as string;
		if (string.IsNullOrEmpty(sheet))
		{
			TelretiaDialog.Message(this, LocalizedText.Messages.ai(), Title);
			return;
		}

		var columns = CheckColumns();
		if (!OkButton.IsEnabled)
		{
			TelretiaDialog.Message(this, MappingError.Text, Title);
			return;
		}

		var startRow = StartRow(out _);
		var maxRow = SourceExcel.LastRow(_path, sheet);
		// An empty sheet, with a last row of 0, passes. Otherwise a start row past the end is
		// refused; for example, a last row of 40 with a start row of 41.
		if (maxRow > 0 && startRow > maxRow)
		{
			TelretiaDialog.Message(this, LocalizedText.Messages.aJ(), Title);
			return;
		}

		Result = new SourceImportMapping
		{
			Sheet = sheet,
			StartRow = startRow,
			Columns = columns
		};
		// Setting DialogResult closes the dialog and makes ShowDialog return true, so Ask returns
		// Result.
		base.DialogResult = true;
	}

	protected override void OnSourceInitialized(EventArgs e)
	{
		base.OnSourceInitialized(e);
		ThemeManager.TitleBar(this);
	}

	/// <summary>Колонка по буквам Excel («A», «BC»): номер с нуля; пусто или не буквы — нет.</summary>
	private static bool ParseColumn(string text, out int column)
	{
		var letters = (text ?? string.Empty).Trim().ToUpperInvariant();
		column = -1;
		if (letters.Length == 0 || letters.Length > 3 || !letters.All(c => c >= 'A' && c <= 'Z'))
		{
			return false;
		}

		// The subtraction gives the 0-based index that CheckColumns and the stored mapping use.
		column = XlsxReader.ColToIndex(letters) - 1;
		return true;
	}
}
