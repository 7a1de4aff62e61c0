/*
 * Edits a working copy of the ReportSettings passed in: `_s` comes from PropertyCloner.Clone, is
 * bound as DataContext, and goes back to the original through PropertyCloner.CopyProperties on OK,
 * or on any close when a document is attached. Four fields are set directly in text boxes by
 * RefreshFields, and ShowMatrixInfo calls ApplyFields before verifying the chosen matrix workbook.
 * Presets are key=value lines built by CapturePreset and parsed by ApplyPreset, and the last one
 * used is applied on opening. With a document, ShowResult fills a result card from the report rows
 * and writes a CSV beside the model file. ModelChanged then marks that card stale.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App;
using App.Shared;
using App.Strings;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.ModelExport.Models;

namespace AlraDex.ModelExport.Views
{
    public partial class ReportSettingsWindow : Window, IWatchesModel
    {
        private void ApplyLastPreset()
        {
            try
            {
                // Gets the name of the last used preset, then finds its body by a
                // case-insensitive, current-culture name match. Any exception is swallowed, so the
                // window still opens with the settings passed in.
                var last = ReportPresetStore.GetLast(PresetKey);
                if (string.IsNullOrWhiteSpace(last)) return;
                var stored = ReportPresetStore.Read(PresetKey);
                var body = stored.FirstOrDefault(p =>
                    string.Equals(p.Key, last, StringComparison.CurrentCultureIgnoreCase)).Value;
                if (!string.IsNullOrEmpty(body)) ApplyPreset(body);
            }
            catch { }
        }

        /// <summary>
        /// Order matters here. Controls exist only after InitializeComponent, and `_s` must be set
        /// before it becomes the DataContext. ApplyLastPreset runs last, so a saved preset
        /// overrides the values passed in.
        /// </summary>
        public ReportSettingsWindow(ReportSettings s, Document doc = null, UIApplication uiapp = null)
        {
            _doc = doc;
            _uiapp = uiapp;
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            Closed += (sender, args) => _closed = true;
            _orig = s;
            _s = PropertyCloner.Clone(s);
            DataContext = _s;
            // These four values are written straight into their text boxes from the settings, and
            // again in RefreshFields.
            FamSizeBox.Text = s.MaxFamilySizeMb.ToString();
            FileSizeBox.Text = s.MaxFileSizeMb.ToString();
            CatColBox.Text = s.MatrixCategoryColumn;
            ParamRowBox.Text = s.MatrixFirstParamRow.ToString();
            WireMatrixScroll();
            ReloadSheets();
            ShowMatrixInfo();
            PresetBar.DataContext = new PresetBarModel(PresetKey, CapturePreset, ApplyPreset) { OwnerWindow = this };
            ApplyLastPreset();
            // With a document, the window becomes a checker: the title and OK text change, the
            // Check button is wired to Check, and Cancel is hidden.
            if (_doc != null)
            {
                Title = StringTable.StringAt211();
                CheckButton.Visibility = Visibility.Visible;
                CheckButton.Command = new RelayCommand(_ => Check(), null);
                OkButton.Content = StringTable.StringAt212();
                CancelButton.Visibility = Visibility.Collapsed;
            }
            // A failure to render the icon is ignored rather than stopping the window from
            // opening.
            try { Icon = _doc != null ? DocumentIcon.RenderIcon(32) : IconFactory.CreateIcon(32); } catch { }
        }

        private string CapturePreset()
        {
            // ApplyFields runs first, so values typed in the boxes reach `_s` before
            // serialization. The method emits eleven lines of label plus value, with null strings
            // written as empty.
            ApplyFields();
            return string.Join(
                "\n",
                StringTable.StringAt213() + _s.CheckBasePointNotZero,
                StringTable.StringAt214() + _s.CheckFamilySize,
                StringTable.StringAt215() + _s.MaxFamilySizeMb,
                StringTable.StringAt216() + _s.MaxFileSizeMb,
                StringTable.StringAt217() + (_s.ReportFolder ?? string.Empty),
                StringTable.StringAt218() + _s.OpenReportWhenDone,
                StringTable.StringAt219() + _s.CheckParameterFill,
                StringTable.StringAt220() + (_s.MatrixTemplatePath ?? string.Empty),
                StringTable.StringAt221() + (_s.MatrixSheetName ?? string.Empty),
                StringTable.StringAt222() + (_s.MatrixCategoryColumn ?? string.Empty),
                StringTable.StringAt223() + _s.MatrixFirstParamRow);
        }

        private void ApplyPreset(string body)
        {
            // Each line splits at its first '=' only, so a value may itself contain '='. Trim also
            // drops a trailing '\r'. For example, "k=C:\a=b\r" gives key "k" and value "C:\a=b".
            foreach (var line in (body ?? string.Empty).Split('\n'))
            {
                var eq = line.IndexOf('=');
                // Lines without '=', or starting with '=', are skipped.
                if (eq <= 0) continue;
                var key = line.Substring(0, eq).Trim();
                var value = line.Substring(eq + 1).Trim();
                // A bool is true only for the exact text "True" (ordinal comparison); "true" or
                // anything else sets false. An unparsable integer leaves the old value. Unknown
                // keys are ignored, and a repeated key wins on its last line.
                if (key == StringTable.StringAt224()) _s.CheckBasePointNotZero = value == bool.TrueString;
                else if (key == StringTable.StringAt226()) _s.CheckFamilySize = value == bool.TrueString;
                else if (key == StringTable.StringAt228()) { if (int.TryParse(value, out var i)) _s.MaxFamilySizeMb = i; }
                else if (key == StringTable.StringAt227()) { if (int.TryParse(value, out var i)) _s.MaxFileSizeMb = i; }
                else if (key == StringTable.StringAt229()) _s.ReportFolder = value;
                else if (key == StringTable.StringAt231()) _s.OpenReportWhenDone = value == bool.TrueString;
                else if (key == StringTable.StringAt225()) _s.CheckParameterFill = value == bool.TrueString;
                else if (key == StringTable.StringAt230()) _s.MatrixTemplatePath = value;
                else if (key == StringTable.StringAt232()) _s.MatrixSheetName = value;
                else if (key == StringTable.StringAt233()) _s.MatrixCategoryColumn = value;
                else if (key == StringTable.StringAt234()) { if (int.TryParse(value, out var i)) _s.MatrixFirstParamRow = i; }
            }
            RefreshFields();
        }

        private void RefreshFields()
        {
            // `_s` is the same object, so the DataContext is cleared first to force bindings to
            // read it again.
            DataContext = null;
            DataContext = _s;
            FamSizeBox.Text = _s.MaxFamilySizeMb.ToString();
            FileSizeBox.Text = _s.MaxFileSizeMb.ToString();
            CatColBox.Text = _s.MatrixCategoryColumn;
            ParamRowBox.Text = _s.MatrixFirstParamRow.ToString();
            ReloadSheets();
            ShowMatrixInfo();
        }

        /// <summary>Лист: из выбранного в списке; «(первый лист)» значит не задан.</summary>
        private void SheetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // While `_loadingSheets` is set, selection changes are not written into `_s`.
            if (_loadingSheets) return;
            var item = SheetCombo.SelectedItem as string;
            // The placeholder item and an empty selection both store an empty sheet name.
            _s.MatrixSheetName = item == FirstSheetItem || item == null ? string.Empty : item;
            ShowMatrixInfo();
        }

        /// <summary>Разбор выбранной матрицы и строка о ней в окне.</summary>
        private void ShowMatrixInfo()
        {
            try
            {
                ApplyFields();
                var path = _s.MatrixTemplatePath;
                // An empty path and a path to a missing file get different messages. Both clear
                // the scheme.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    MatrixInfo.Text = string.IsNullOrWhiteSpace(path)
                        ? StringTable.StringAt237()
                        : StringTable.StringAt236() + path;
                    ShowScheme(null);
                    return;
                }
                // Verification runs with the current sheet, category column and first row. The
                // scheme is shown even when verification fails.
                var v = ParameterTableReader.Verify(path, _s.MatrixSheetName, _s.MatrixCategoryColumn, _s.MatrixFirstParamRow);
                ShowScheme(v);
                if (!v.Ok)
                {
                    MatrixInfo.Text = StringTable.StringAt238() + v.Error;
                    return;
                }
                // Counts distinct categories and parameters. For example, entries (Walls,A),
                // (Walls,B), (Doors,A) give 3 entries, 2 categories and 2 parameters.
                var cats = v.Direct.Select(d => d.Category).Distinct().ToList();
                var pars = v.Direct.Select(d => d.Parameter).Distinct().ToList();
                MatrixInfo.Text = StringTable.StringAt239() + v.LabelColumn
                    + StringTable.StringAt240() + v.HeaderRow
                    + StringTable.StringAt241() + v.Direct.Count
                    + StringTable.StringAt242() + cats.Count
                    + StringTable.StringAt243() + Sample(cats)
                    + StringTable.StringAt244() + pars.Count
                    + StringTable.StringAt243() + Sample(pars)
                    + StringTable.StringAt245();
            }
            catch (Exception exception)
            {
                MatrixInfo.Text = StringTable.StringAt238() + LabeledValue.Describe(exception);
                ShowScheme(null);
            }
        }

        /// <summary>Книга в схеме чтения и строка «Книга» результата: последний снимок проверки, если он ещё верен.</summary>
        private void UpdateScheme()
        {
            // Does nothing until BookScheme exists.
            if (BookScheme == null) return;
            BookScheme.Coordinates = _s.CheckBasePointNotZero;
            BookScheme.Families = _s.CheckFamilySize;
            BookScheme.Matrix = _s.CheckParameterFill;
            // The matrix shows as broken only when parameter fill is on and `_matrixOk` is false.
            BookScheme.MatrixBroken = _s.CheckParameterFill && !_matrixOk;
            BookScheme.OpenReport = _s.OpenReportWhenDone;
            // Without a document the file row always shows. With one, it shows only if the model
            // has a saved path that exists on disk.
            BookScheme.FileRow = _doc == null
                || (!string.IsNullOrWhiteSpace(_doc.PathName) && File.Exists(_doc.PathName));
            BookScheme.Result = _bookResult;
            BookScheme.Stale = _resultStale;
        }

        private void Book_Click(object sender, RoutedEventArgs e) { UpdateScheme(); }

        /// <summary>
        /// Матрица параметров окном: поле подключено к области обзора, а не заведено в ней.
        /// Сдвиг — зона на стороне, в которую смотрит стрелка: удержание осью и шагом строки/колонки.
        /// </summary>
        private void WireMatrixScroll()
        {
            // Places each arrow zone at the rectangle StepZone gives for that direction. Holding a
            // zone repeats a scroll of one column or row in that direction.
            void Zone(FrameworkElement zone, SchemeDirection arrow, int dCol, int dRow)
            {
                var rect = MatrixCornerScheme.StepZone(arrow);
                Canvas.SetLeft(zone, rect.X);
                Canvas.SetTop(zone, rect.Y);
                zone.Width = rect.Width;
                zone.Height = rect.Height;
                SchemeRepeat.Attach(zone, () => MatrixScheme.Scroll(dCol, dRow));
            }
            Zone(MatrixUp, SchemeDirection.Up, 0, -1);
            Zone(MatrixDown, SchemeDirection.Down, 0, 1);
            Zone(MatrixLeft, SchemeDirection.Left, -1, 0);
            Zone(MatrixRight, SchemeDirection.Right, 1, 0);
            // Any view change refreshes which arrows and buttons are usable.
            MatrixScheme.ViewChanged += (sender, args) => ShowMatrixView();
        }

        private void ShowMatrixView()
        {
            // An arrow is enabled only while the scheme can still scroll that way.
            MatrixUp.IsEnabled = MatrixScheme.CanScroll(SchemeDirection.Up);
            MatrixDown.IsEnabled = MatrixScheme.CanScroll(SchemeDirection.Down);
            MatrixLeft.IsEnabled = MatrixScheme.CanScroll(SchemeDirection.Left);
            MatrixRight.IsEnabled = MatrixScheme.CanScroll(SchemeDirection.Right);
            MatrixHomeBtn.IsEnabled = !MatrixScheme.AtHome;
            // The corner button is shown only while the corner is out of view.
            MatrixCornerBtn.Visibility = MatrixScheme.CornerVisible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void MatrixScheme_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // One wheel notch is 120. Delta 120 gives step -1, delta -360 gives 3, and delta 60
            // still gives -1 because of the Max.
            var step = -Math.Sign(e.Delta) * Math.Max(1, Math.Abs(e.Delta) / 120);
            // Holding Shift scrolls columns instead of rows.
            var moved = (Keyboard.Modifiers & ModifierKeys.Shift) != 0
                ? MatrixScheme.Scroll(step, 0)
                : MatrixScheme.Scroll(0, step);
            // After a scroll, the hover is recomputed, since a different cell now lies under the
            // pointer.
            if (moved) MatrixScheme_MouseMove(sender, e);
            e.Handled = true;
        }

        private void MatrixHome_Click(object sender, RoutedEventArgs e) { MatrixScheme.GoHome(); }
        private void MatrixCorner_Click(object sender, RoutedEventArgs e) { MatrixScheme.GoToCorner(); }

        private void MatrixScheme_MouseMove(object sender, MouseEventArgs e)
        {
            MatrixScheme.CellAt(e.GetPosition(MatrixCanvas), out var col, out var row);
            MatrixScheme.Hover(col, row);
        }

        private void ParamFill_Click(object sender, RoutedEventArgs e) { ShowMatrixInfo(); }

        /// <summary>
        /// Zero column and row are the values MouseDown treats as no column or row.
        /// </summary>
        private void MatrixScheme_MouseLeave(object sender, MouseEventArgs e) { MatrixScheme.Hover(0, 0); }

        private void MatrixScheme_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks outside a cell do nothing. A positive column sets the column name, a positive
            // row sets the first row, and the matrix is then verified again.
            if (!MatrixScheme.CellAt(e.GetPosition(MatrixCanvas), out var col, out var row)) return;
            if (col > 0) CatColBox.Text = MatrixCornerScheme.ColumnName(col);
            if (row > 0) ParamRowBox.Text = row.ToString();
            ShowMatrixInfo();
            e.Handled = true;
        }

        private static string Sample(List<string> values)
        {
            // Shows at most four values, with a trailing marker when there are more. Six values
            // show four plus the marker; an empty list gives an empty string.
            var head = string.Join(StringTable.StringAt162(), values.Take(4));
            return values.Count > 4 ? head + StringTable.StringAt165() : head;
        }

        private void OpenReport_Click(object sender, RoutedEventArgs e) { CsvReport.Open(_reportPath); }

        private void Anchor_LostFocus(object sender, RoutedEventArgs e) { ShowMatrixInfo(); }

        /// <summary>Справка — всплывающая панель под пиктограммой самого вопроса.</summary>
        private void Help_Click(object sender, RoutedEventArgs e)
        {
            // The help text comes from the button's Tag.
            if (!(sender is Button button)) return;
            HelpText.Text = button.Tag as string ?? string.Empty;
            HelpPopup.PlacementTarget = button;
            // Closing and reopening the popup re-places it under the new button even if it is
            // already open.
            HelpPopup.IsOpen = false;
            HelpPopup.IsOpen = true;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            ApplyFields();
            PropertyCloner.CopyProperties(_s, _orig);
            // In document mode the window closes without setting DialogResult. OnClosing therefore
            // applies the fields a second time.
            if (_doc != null) { Close(); return; }
            DialogResult = true;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Because Cancel is hidden in document mode, closing by any route keeps the edits.
            // Errors are ignored so the close still goes ahead.
            if (_doc == null || DialogResult == true) return;
            try { ApplyFields(); PropertyCloner.CopyProperties(_s, _orig); } catch { }
        }

        private void ShowResult(CsvReport service)
        {
            var lines = new List<string>();
            var trouble = 0;
            foreach (var row in service.Rows)
            {
                // Columns 1, 2 and 3 of a row are name, verdict and note. Short rows get empty
                // values.
                var verdict = row.Length > 2 ? row[2] : string.Empty;
                // A row counts as trouble unless its verdict matches one of the two accepted
                // texts, ignoring case. Verdicts [accepted, other, other] give a trouble count of
                // 2.
                if (!string.Equals(verdict, StringTable.StringAt249(), StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(verdict, StringTable.StringAt250(), StringComparison.OrdinalIgnoreCase))
                    trouble++;
                lines.Add(StringTable.StringAt251() + (row.Length > 1 ? row[1] : string.Empty) + StringTable.StringAt252() + verdict
                    + (row.Length > 3 && !string.IsNullOrWhiteSpace(row[3]) ? StringTable.StringAt253() + row[3] : string.Empty));
            }
            // An empty result still shows a placeholder line.
            if (lines.Count == 0) lines.Add(StringTable.StringAt254());
            ResultHeader.Text = trouble == 0
                ? StringTable.StringAt256()
                : StringTable.StringAt255() + trouble;
            ResultList.ItemsSource = lines;
            _resultStale = false;
            ResultStale.Visibility = Visibility.Collapsed;
            // снимок книги схемы: по нему она останется на экране и после перерисовки окна
            _bookResult = ReportResult.Build(service.Rows, service.Facts);
            UpdateScheme();
            // Relies on `_doc` being set. The CSV goes into the model file's folder.
            var folder = PathHelper.GetDirectoryOfFile(_doc.PathName);
            var written = service.WriteFor(folder);
            ResultCsv.Text = written != null
                ? StringTable.StringAt258() + written + (string.IsNullOrEmpty(service.SaveNote) ? string.Empty : StringTable.StringAt259() + service.SaveNote)
                : StringTable.StringAt257() + service.SaveError + StringTable.StringAt143();
            // `_reportPath` stays null when writing failed. In that case the open-report button is
            // hidden.
            _reportPath = written;
            OpenReportButton.Visibility = written != null ? Visibility.Visible : Visibility.Collapsed;
            if (written != null && _s.OpenReportWhenDone) CsvReport.Open(written);
            ResultCard.Visibility = Visibility.Visible;
            // The window grows in height to fit the newly shown card.
            SizeToContent = SizeToContent.Height;
        }

        public WatchMode WatchMode => WatchMode.Counted;
        public bool WatchOwnEdits => false;
        public void ModelChanged(IModelChange change)
        {
            // Only the first change after a result is shown marks it stale. Null changes, an
            // already stale card, and a hidden card are ignored.
            if (change == null || _resultStale || ResultCard.Visibility != Visibility.Visible)
                return;
            _resultStale = true;
            ResultStale.Visibility = Visibility.Visible;
            UpdateScheme();
        }

        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            var picked = FolderPicker.Pick(StringTable.StringAt260(), _s.ReportFolder);
            // A null pick leaves the folder unchanged.
            if (picked == null) return;
            _s.ReportFolder = picked;
            RefreshFields();
        }

        private void BrowseMatrix_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Filter = StringTable.StringAt261();
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                _s.MatrixTemplatePath = dialog.FileName;
                // A new workbook resets the sheet name to empty (the first-sheet choice), because
                // the old name may not exist in it.
                _s.MatrixSheetName = string.Empty;
                RefreshFields();
            }
        }

        private const string PresetKey = "model-report";
        /// <summary>
        /// This placeholder in the sheet list stands for an empty sheet name.
        /// </summary>
        private const string FirstSheetItem = "(первый лист)";
        /// <summary>
        /// `_orig` receives the edits only through CopyProperties, on OK or on closing in document
        /// mode.
        /// </summary>
        private readonly ReportSettings _orig;
        private readonly ReportSettings _s;
        private readonly Document _doc;
        private readonly UIApplication _uiapp;
        private bool _loadingSheets;
        private string _reportPath;
        private bool _closed;
        /// <summary>
        /// Set by ModelChanged and cleared by ShowResult.
        /// </summary>
        private bool _resultStale;
        /// <summary>
        /// Read by UpdateScheme to mark a matrix broken while parameter fill is on.
        /// </summary>
        private bool _matrixOk;
        /// <summary>Снимок книги результата: по нему схема чтения остаётся после перерисовки окна.</summary>
        private ReportResult _bookResult;

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // This runs once the native window handle exists, rather than in the constructor.
            ThemeManager.TitleBar(this);
        }
    }
}
