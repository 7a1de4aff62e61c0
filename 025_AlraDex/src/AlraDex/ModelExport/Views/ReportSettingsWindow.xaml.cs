/*
 * Edits the model report settings in a copy and writes that copy back onto the caller's object on
 * Save/OK or, when a document is given, on any close. The copy is bound as DataContext, but the
 * two size limits, the category column and the first parameter row live in plain text boxes, so
 * ApplyFields must run before the copy is read or saved. Reading the xlsx template fills the sheet
 * combo, an info line and a scrollable matrix preview, and each change to the template or its
 * corner re-reads it. With a document the window also runs the check, saves the report beside the
 * model and marks the result stale when the model changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Strings;
using AlraDex.Core;
using AlraDex.Core.Presets;
using AlraDex.Core.Watch;
using AlraDex.ModelExport.Services;
using AlraDex.ModelExport.ViewModels;
using ExportCore;
using AlraDex.ModelExport.Models;

namespace AlraDex.ModelExport.Views
{
    public partial class ReportSettingsWindow : System.Windows.Window, AlraDex.Core.Watch.IWatchesModel
    {
        /// <summary>
        /// Set when the model changes after a result is shown; cleared by the next check.
        /// </summary>
        private bool _resultStale;

        /// <summary>
        /// The caller's settings object; it is only written by copying _s onto it on OK or on
        /// close.
        /// </summary>
        private readonly Models.ReportSettings _orig;
        /// <summary>
        /// The working copy every control edits, so Cancel without a document leaves _orig
        /// unchanged.
        /// </summary>
        private readonly Models.ReportSettings _s;
        private readonly Document _doc;
        private readonly UIApplication _uiapp;

        /// <summary>true while the sheet list is rewritten - the selection events must not write into the settings</summary>
        private bool _loadingSheets;

        // file of the last check report - the button next to it
        private string _reportPath;

        private bool _closed;

        // the preset of this tool in the shared store
        private const string PresetKey = "model-report";

        /// <summary>
        /// Reapplies the preset last used under PresetKey, matched by name ignoring case, over the
        /// settings passed in.
        /// </summary>
        private void ApplyLastPreset()
        {
            try
            {
                string last = PresetStore.LoadLast(PresetKey);
                // With no last preset the passed-in settings stay as they are.
                if (string.IsNullOrWhiteSpace(last)) return;

                // FirstOrDefault on pairs gives a pair with a null Value when nothing matches, so
                // the empty check below skips applying.
                string body = PresetStore.Load(PresetKey)
                    .FirstOrDefault(kv => string.Equals(kv.Key, last, StringComparison.CurrentCultureIgnoreCase)).Value;
                if (!string.IsNullOrEmpty(body)) ApplyPreset(body);
            }
            catch
            {
                // нет настроек блока - хватит настроек последнего запуска
            }
        }

        // sheet matrix - the template preview
        private const string FirstSheetItem = "(первый лист)";
        /// <summary>
        /// Whether the last template read succeeded; UpdateScheme uses it to mark the matrix part
        /// as broken.
        /// </summary>
        private bool _matrixOk;
        /// <summary>
        /// The result of the last check in the form the book scheme shows; null until a check has
        /// run.
        /// </summary>
        private ReportBookResult _bookResult;

        public ReportSettingsWindow(Models.ReportSettings s, Document doc = null, UIApplication uiapp = null)
        {
            _doc = doc;
            _uiapp = uiapp;
            // Theme resources are set up before InitializeComponent so the XAML can resolve them.
            Core.Themes.ThemeManager.EnsureInitialized();
            InitializeComponent();
            // remembers that the window is already closed
            Closed += (sender, args) => _closed = true;
            _orig = s;
            _s = PropertyCopier.CreateCopy(s);
            DataContext = _s;
            // These four boxes are filled by hand because they have no binding; ApplyFields reads
            // them back.
            FamSizeBox.Text = s.MaxFamilySizeMb.ToString();
            FileSizeBox.Text = s.MaxFileSizeMb.ToString();
            CatColBox.Text = s.MatrixCategoryColumn;
            ParamRowBox.Text = s.MatrixFirstParamRow.ToString();
            // Zones are positioned before the first preview so the arrow buttons exist when
            // ShowMatrixView sets their state.
            WireMatrixScroll();

            // The sheet list and matrix info are built from the passed-in settings first; a preset
            // applied below rebuilds both through RefreshFields.
            ReloadSheets();
            ShowMatrixInfo();

            // The preset bar gets CapturePreset and ApplyPreset as callbacks, so saving and
            // loading go through the same key and value lines.
            PresetBar.DataContext = new PresetBarViewModel(
                PresetKey, CapturePreset, ApplyPreset) { OwnerWindow = this };

            ApplyLastPreset();

            // with a document the same window runs the model check
            if (_doc != null)
            {
                Title = "Отчёт по модели и импорт результата - AlraDex";
                CheckButton.Visibility = Visibility.Visible;
                CheckButton.Command = new RelayCommand(_ => Check(), null);
                OkButton.Content = "Сохранить";
                CancelButton.Visibility = Visibility.Collapsed;
            }

            // The icon depends on whether a document is given; a failure only leaves the default
            // icon.
            try { Icon = _doc != null ? App.DocumentIcon.RenderIcon(32) : App.IconFactory.CreateIcon(32); }
            catch { /* без логотипа окно и так работает */ }
        }

        // the preset - the check filters, the report settings and the matrix
        private string CapturePreset()
        {
            // Pulls the unbound boxes into the copy first so typed but unconfirmed values go into
            // the preset.
            ApplyFields();
            // One line per setting, a key entry followed by the value; null strings become empty
            // so no line reads as a null.
            return string.Join("\n",
                StringTable.TextEntry213() + _s.CheckBasePointNotZero,
                StringTable.TextEntry214() + _s.CheckFamilySize,
                StringTable.TextEntry215() + _s.MaxFamilySizeMb,
                StringTable.TextEntry216() + _s.MaxFileSizeMb,
                StringTable.TextEntry217() + (_s.ReportFolder ?? string.Empty),
                StringTable.TextEntry218() + _s.OpenReportWhenDone,
                StringTable.TextEntry219() + _s.CheckParameterFill,
                StringTable.TextEntry220() + (_s.MatrixTemplatePath ?? string.Empty),
                StringTable.TextEntry221() + (_s.MatrixSheetName ?? string.Empty),
                StringTable.TextEntry222() + (_s.MatrixCategoryColumn ?? string.Empty),
                StringTable.TextEntry223() + _s.MatrixFirstParamRow);
        }

        // the book scheme follows the check boxes
        private void Book_Click(object sender, RoutedEventArgs e)
        {
            UpdateScheme();
        }

        /// <summary>
        /// Reads the lines written by the preset bar; each is split at its first '=' and key and
        /// value are trimmed, which also drops a trailing carriage return.
        /// </summary>
        private void ApplyPreset(string body)
        {
            foreach (var line in (body ?? string.Empty).Split('\n'))
            {
                int eq = line.IndexOf('=');
                // Lines without '=' or starting with it carry no key and are skipped.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                // Keys match exactly and case-sensitively, and unknown keys are ignored. Flags are
                // true only when the value equals true.ToString(), so "True" sets a flag and "yes"
                // clears it. A number that does not parse keeps the current value.
                if (key == StringTable.TextEntry224()) _s.CheckBasePointNotZero = value == true.ToString();
                else if (key == StringTable.TextEntry226()) _s.CheckFamilySize = value == true.ToString();
                else if (key == StringTable.TextEntry228()) { if (int.TryParse(value, out int fm)) _s.MaxFamilySizeMb = fm; }
                else if (key == StringTable.TextEntry227()) { if (int.TryParse(value, out int dm)) _s.MaxFileSizeMb = dm; }
                else if (key == StringTable.TextEntry229()) _s.ReportFolder = value;
                else if (key == StringTable.TextEntry231()) _s.OpenReportWhenDone = value == true.ToString();
                else if (key == StringTable.TextEntry225()) _s.CheckParameterFill = value == true.ToString();
                else if (key == StringTable.TextEntry230()) _s.MatrixTemplatePath = value;
                else if (key == StringTable.TextEntry232()) _s.MatrixSheetName = value;
                else if (key == StringTable.TextEntry233()) _s.MatrixCategoryColumn = value;
                else if (key == StringTable.TextEntry234()) { if (int.TryParse(value, out int row)) _s.MatrixFirstParamRow = row; }
            }
            // The copy changed behind the bindings, so the controls are refreshed from it.
            RefreshFields();
        }

        /// <summary>
        /// Shows the copy again after code changed it directly.
        /// </summary>
        private void RefreshFields()
        {
            // Setting DataContext to the same object is no change in WPF, so clearing it first
            // makes every binding read the copy again.
            DataContext = null;
            DataContext = _s;
            FamSizeBox.Text = _s.MaxFamilySizeMb.ToString();
            FileSizeBox.Text = _s.MaxFileSizeMb.ToString();
            CatColBox.Text = _s.MatrixCategoryColumn;
            ParamRowBox.Text = _s.MatrixFirstParamRow.ToString();
            // The template path may have changed, so the sheet list and matrix info are rebuilt.
            ReloadSheets();
            ShowMatrixInfo();
        }

        // the sheet picked in the combo - the matrix is either its own or the workbook's first sheet
        private void SheetCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignores the selection changes ReloadSheets causes while it swaps the items.
            if (_loadingSheets) return;
            string pick = SheetCombo.SelectedItem as string;
            // The placeholder or no selection is stored as an empty sheet name, which the matrix
            // reading takes as the workbook's first sheet.
            _s.MatrixSheetName = pick == FirstSheetItem || pick == null ? string.Empty : pick;
            ShowMatrixInfo();
        }

        // reads the chosen template and sheet, shows what it found there
        private void ShowMatrixInfo()
        {
            try
            {
                // Takes the typed column and row into the copy so the reading uses what the boxes
                // show.
                ApplyFields();
                string path = _s.MatrixTemplatePath;
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    // An empty path means the matrix check is skipped; a path that does not exist
                    // is shown with the path.
                    MatrixInfo.Text = string.IsNullOrWhiteSpace(path)
                        ? "Шаблон не выбран - проверка будет пропущена."
                        : "Шаблон не найден: " + path;
                    ShowScheme(null);
                    return;
                }

                // ShowScheme gets the reading even when it failed, so the preview can show the
                // cells it did read.
                var m = ParameterMatrix.Load(path, _s.MatrixSheetName, _s.MatrixCategoryColumn, _s.MatrixFirstParamRow);
                ShowScheme(m);
                if (!m.Ok)
                {
                    MatrixInfo.Text = "Этаж: " + m.Error;
                    return;
                }

                // Categories and parameters are counted distinct; m.Direct may hold one entry per
                // category and parameter pair.
                var categories = m.Direct.Select(d => d.Category).Distinct().ToList();
                var parameters = m.Direct.Select(d => d.Parameter).Distinct().ToList();
                MatrixInfo.Text = StringTable.TextEntry239() + m.LabelColumn + StringTable.TextEntry240() + m.HeaderRow +
                    StringTable.TextEntry241() + m.Direct.Count + StringTable.TextEntry242() + categories.Count +
                    StringTable.TextEntry243() + Sample(categories) + StringTable.TextEntry244() + parameters.Count +
                    StringTable.TextEntry243() + Sample(parameters) + StringTable.TextEntry245();
            }
            catch (Exception ex)
            {
                // Any failure in reading or in ApplyFields ends in the info line and an empty
                // preview instead of an exception.
                MatrixInfo.Text = "Этаж: " + RevitErrors.Explain(ex);
                ShowScheme(null);
            }
        }

        // the book scheme shows which parts the report will contain
        private void UpdateScheme()
        {
            // Returns when the BookScheme element is not there.
            if (BookScheme == null) return;
            BookScheme.Coordinates = _s.CheckBasePointNotZero;
            BookScheme.Families = _s.CheckFamilySize;
            BookScheme.Matrix = _s.CheckParameterFill;
            // The matrix part shows as broken only when the fill check is on and the last reading
            // failed.
            BookScheme.MatrixBroken = _s.CheckParameterFill && !_matrixOk;
            BookScheme.OpenReport = _s.OpenReportWhenDone;
            // The file row shows without a document, or when the document has a path and that file
            // exists; an unsaved model hides it.
            BookScheme.FileRow = _doc == null || (!string.IsNullOrWhiteSpace(_doc.PathName) && File.Exists(_doc.PathName));
            BookScheme.Result = _bookResult;
            BookScheme.Stale = _resultStale;
        }

        // the arrow zones around the matrix preview scroll it step by step
        private void WireMatrixScroll()
        {
            // Places one arrow zone on the canvas at the rectangle MatrixCornerScheme gives for
            // its direction and makes it repeat a scroll step by dCol columns and dRow rows.
            void Zone(FrameworkElement zone, AlraDex.Core.Views.SchemeDirection arrow, int dCol, int dRow)
            {
                System.Windows.Rect r = MatrixCornerScheme.StepZone(arrow);
                System.Windows.Controls.Canvas.SetLeft(zone, r.X);
                System.Windows.Controls.Canvas.SetTop(zone, r.Y);
                zone.Width = r.Width;
                zone.Height = r.Height;
                AlraDex.Core.Views.SchemeRepeat.Attach(zone, () => MatrixScheme.Scroll(dCol, dRow));
            }

            // Up and left are negative steps; down and right are positive.
            Zone(MatrixUp, AlraDex.Core.Views.SchemeDirection.Up, 0, -1);
            Zone(MatrixDown, AlraDex.Core.Views.SchemeDirection.Down, 0, 1);
            Zone(MatrixLeft, AlraDex.Core.Views.SchemeDirection.Left, -1, 0);
            Zone(MatrixRight, AlraDex.Core.Views.SchemeDirection.Right, 1, 0);
            // Each view change updates which arrows and buttons are enabled.
            MatrixScheme.ViewChanged += (sender, args) => ShowMatrixView();
        }

        /// <summary>
        /// Enables each arrow only while the preview can scroll that way.
        /// </summary>
        private void ShowMatrixView()
        {
            MatrixUp.IsEnabled = MatrixScheme.CanScroll(AlraDex.Core.Views.SchemeDirection.Up);
            MatrixDown.IsEnabled = MatrixScheme.CanScroll(AlraDex.Core.Views.SchemeDirection.Down);
            MatrixLeft.IsEnabled = MatrixScheme.CanScroll(AlraDex.Core.Views.SchemeDirection.Left);
            MatrixRight.IsEnabled = MatrixScheme.CanScroll(AlraDex.Core.Views.SchemeDirection.Right);
            MatrixHomeBtn.IsEnabled = !MatrixScheme.AtHome;
            // The corner button is hidden while the corner is in view.
            MatrixCornerBtn.Visibility = MatrixScheme.CornerVisible ? Visibility.Collapsed : Visibility.Visible;
        }

        // the wheel scrolls the rows, with Shift the columns
        private void MatrixScheme_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A wheel notch is 120 units of Delta. Delta 120 gives step -1, Delta -360 gives step
            // 3, and a small Delta of 40 still moves one step, -1.
            int step = -Math.Sign(e.Delta) * Math.Max(1, Math.Abs(e.Delta) / 120);
            bool moved = (Keyboard.Modifiers & ModifierKeys.Shift) != 0
                ? MatrixScheme.Scroll(step, 0)
                : MatrixScheme.Scroll(0, step);
            // After a scroll, the hover is moved to the cell now under the pointer.
            if (moved) MatrixScheme_MouseMove(sender, e);
            // Marked handled so the wheel does not also scroll an outer container.
            e.Handled = true;
        }

        private void MatrixHome_Click(object sender, RoutedEventArgs e)
        {
            MatrixScheme.GoHome();
        }

        private void MatrixCorner_Click(object sender, RoutedEventArgs e)
        {
            MatrixScheme.GoToCorner();
        }

        private void MatrixScheme_MouseMove(object sender, MouseEventArgs e)
        {
            // Hovers whatever CellAt returns, without checking its result.
            MatrixScheme.CellAt(e.GetPosition(MatrixCanvas), out int col, out int row);
            MatrixScheme.Hover(col, row);
        }

        private void ParamFill_Click(object sender, RoutedEventArgs e)
        {
            ShowMatrixInfo();
        }

        private void MatrixScheme_MouseLeave(object sender, MouseEventArgs e)
        {
            // Clears the hover with 0, 0, the values the click handler skips as no column and no
            // row.
            MatrixScheme.Hover(0, 0);
        }

        // a click on a cell takes its column as the category column and its row as the first parameter row
        private void MatrixScheme_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A press outside any cell changes nothing.
            if (!MatrixScheme.CellAt(e.GetPosition(MatrixCanvas), out int col, out int row)) return;
            // Column 3, for example, becomes the name MatrixCornerScheme.ColumnName gives for it,
            // and ApplyFields later stores it trimmed and upper-cased.
            if (col > 0) CatColBox.Text = MatrixCornerScheme.ColumnName(col);
            if (row > 0) ParamRowBox.Text = row.ToString();
            // The new corner reaches the copy through ApplyFields inside ShowMatrixInfo and is
            // read again.
            ShowMatrixInfo();
            e.Handled = true;
        }

        /// <summary>
        /// Joins up to four values; with six values the first four are joined and a suffix marks
        /// that more exist, while with four or fewer nothing is added.
        /// </summary>
        private static string Sample(List<string> values)
        {
            string text = string.Join(StringTable.TextEntry162(), values.Take(4));
            return values.Count <= 4 ? text : text + StringTable.TextEntry165();
        }

        private void OpenReport_Click(object sender, RoutedEventArgs e)
        {
            // Opens the file of the last saved report, kept in _reportPath by ShowResult.
            ReportService.OpenReport(_reportPath);
        }

        private void Anchor_LostFocus(object sender, RoutedEventArgs e)
        {
            // The typed corner is read when its box loses focus, not on each key.
            ShowMatrixInfo();
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            // Each help button carries its text in Tag; a missing Tag shows empty text.
            if (!(sender is System.Windows.Controls.Button button)) return;
            HelpText.Text = button.Tag as string ?? string.Empty;
            HelpPopup.PlacementTarget = button;
            // Closing first makes an already open popup reopen at the newly clicked button.
            HelpPopup.IsOpen = false;
            HelpPopup.IsOpen = true;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Takes the boxes into the copy, then copies all properties onto the caller's object.
            ApplyFields();
            PropertyCopier.CopyProperties(_s, _orig);
            // With a document the window closes itself; otherwise it sets DialogResult true, which
            // also closes it.
            if (_doc != null)
            {
                Close();
                return;
            }
            DialogResult = true;
        }

        // with a document, closing the window keeps the settings just like Save
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // Without a document, only the OK path keeps changes, so Cancel or the close button
            // leaves the caller's settings untouched.
            if (_doc == null || DialogResult == true) return;
            // With a document every close saves like Save; a failure is swallowed so the window
            // still closes.
            try { ApplyFields(); PropertyCopier.CopyProperties(_s, _orig); }
            catch { /* the settings stay as they were */ }
        }

        // the size, column and row boxes have no binding: their text goes into the copy here;
        // a number that does not read keeps the value before it
        private void ApplyFields()
        {
            // A number that does not parse keeps the previous value.
            if (int.TryParse(FamSizeBox.Text, out int family)) _s.MaxFamilySizeMb = family;
            if (int.TryParse(FileSizeBox.Text, out int file)) _s.MaxFileSizeMb = file;
            // A null box text becomes empty; " b " is stored as "B".
            _s.MatrixCategoryColumn = (CatColBox.Text ?? string.Empty).Trim().ToUpperInvariant();
            // The row box also keeps its previous value when the text is not a number.
            if (int.TryParse(ParamRowBox.Text, out int row)) _s.MatrixFirstParamRow = row;
        }

        // the template's sheets in the combo, the placeholder first; the stored sheet is chosen
        private void ReloadSheets()
        {
            // While set, SheetCombo_SelectionChanged does nothing, so swapping the items cannot
            // overwrite the stored sheet name; finally clears it even on failure.
            _loadingSheets = true;
            try
            {
                // The placeholder is always first, so even an unreadable workbook leaves one item
                // to pick.
                var names = new List<string> { FirstSheetItem };
                string path = _s.MatrixTemplatePath;
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    try { names.AddRange(AlraDex.Core.Xlsx.XlsxReader.SheetNames(path)); }
                    catch { /* the info line tells why the workbook does not read */ }
                }
                SheetCombo.ItemsSource = names;
                // A stored sheet missing from the workbook shows the placeholder, but the stored
                // name is kept.
                SheetCombo.SelectedItem = names.Contains(_s.MatrixSheetName) ? _s.MatrixSheetName : FirstSheetItem;
            }
            finally { _loadingSheets = false; }
        }

        // the matrix preview: the corner typed in the boxes and the one the reading found
        private void ShowScheme(ParameterMatrix m)
        {
            // _matrixOk is updated here so UpdateScheme below sees the current reading.
            _matrixOk = m != null && m.Ok;
            // An empty category column is taken as column A for the typed corner.
            int typedCol = AlraDex.Core.Xlsx.XlsxReader.ColToIndex(string.IsNullOrEmpty(_s.MatrixCategoryColumn) ? "A" : _s.MatrixCategoryColumn);
            // The found column and header row are 0 when the reading failed or gave no label
            // column.
            int foundCol = _matrixOk && !string.IsNullOrEmpty(m.LabelColumn) ? AlraDex.Core.Xlsx.XlsxReader.ColToIndex(m.LabelColumn) : 0;
            // Besides the cells and both corners, the preview is told whether any reading exists,
            // whether the fill check is off, and the template path.
            MatrixScheme.Show(m?.Cells, typedCol, _s.MatrixFirstParamRow, foundCol, _matrixOk ? m.HeaderRow : 0,
                m != null, !_s.CheckParameterFill, _s.MatrixTemplatePath);
            ShowMatrixView();
            UpdateScheme();
        }

        // the check of the open model with the settings as the window holds them; the check
        // button's command gives it Revit's turn
        private void Check()
        {
            // The check uses the boxes as typed, even before Save.
            ApplyFields();
            var service = new ReportService(_s);
            // The model is checked as it is saved: its own file stands for the saved copy.
            service.CheckModel(_doc, new PublishItemResult { SourcePath = _doc.PathName, SavedRvtPath = _doc.PathName, Ok = true });
            ShowResult(service);
        }

        // the check result - one line per check, the report file is saved and can be opened
        private void ShowResult(ReportService service)
        {
            // Each row is read as an array: index 1 is the name, index 2 the status and index 3 an
            // optional note; shorter rows give empty parts.
            var lines = new List<string>();
            int withIssues = 0;
            foreach (var row in service.Rows)
            {
                string status = row.Length > 2 ? row[2] : string.Empty;
                // A row counts as an issue unless its status matches one of two entries, ignoring
                // case; an empty status also counts. Statuses matching, matching and other give 1.
                if (!string.Equals(status, StringTable.TextEntry249(), StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(status, StringTable.TextEntry250(), StringComparison.OrdinalIgnoreCase)) withIssues++;
                lines.Add(StringTable.TextEntry251() + (row.Length > 1 ? row[1] : string.Empty) +
                    StringTable.TextEntry252() + status +
                    (row.Length > 3 && !string.IsNullOrWhiteSpace(row[3]) ? StringTable.TextEntry253() + row[3] : string.Empty));
            }
            // With no rows, one line still says so.
            if (lines.Count == 0) lines.Add(StringTable.TextEntry254());

            ResultHeader.Text = withIssues == 0 ? StringTable.TextEntry256() : StringTable.TextEntry255() + withIssues;
            ResultList.ItemsSource = lines;
            // A fresh result clears the stale mark.
            _resultStale = false;
            ResultStale.Visibility = Visibility.Collapsed;
            _bookResult = ReportBookResult.From(service.Rows, service.Facts);
            UpdateScheme();

            // The report is saved in the folder of the model file; a null return from Save means
            // it failed, and SaveError is shown.
            string folder = App.PathHelper.GetDirectoryOfFile(_doc.PathName);
            string saved = service.Save(folder);
            ResultCsv.Text = saved != null
                ? StringTable.TextEntry258() + saved +
                    (string.IsNullOrEmpty(service.SaveNote) ? string.Empty : StringTable.TextEntry259() + service.SaveNote)
                : StringTable.TextEntry257() + service.SaveError + StringTable.TextEntry143();
            // Kept for the open button; null when saving failed, which also hides the button.
            _reportPath = saved;
            OpenReportButton.Visibility = saved != null ? Visibility.Visible : Visibility.Collapsed;
            if (saved != null && _s.OpenReportWhenDone) ReportService.OpenReport(saved);

            ResultCard.Visibility = Visibility.Visible;
            // The window grows in height to show the result card.
            SizeToContent = System.Windows.SizeToContent.Height;
        }

        // the result is not recalculated on model changes, it is only marked as stale

        public WatchMode WatchMode => WatchMode.Immediately;

        /// <summary>
        /// Edits made by this tool itself do not mark the result as stale.
        /// </summary>
        public bool WatchOwnEdits => false;

        public void ModelChanged(ModelChange change)
        {
            // Only a shown result that is not already stale is marked, so repeated changes cost
            // one update.
            if (change == null || _resultStale || ResultCard.Visibility != Visibility.Visible) return;
            _resultStale = true;
            ResultStale.Visibility = Visibility.Visible;
            UpdateScheme();
        }

        private void BrowseFolder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string path = AlraDex.Core.Views.FolderPicker.Pick("Папка для отчётов по модели", _s.ReportFolder);
            // A null path means the picker was cancelled and nothing changes.
            if (path == null) return;
            _s.ReportFolder = path;
            // The folder was set on the copy directly, so the controls are refreshed.
            RefreshFields();
        }

        private void BrowseMatrix_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            using (var d = new System.Windows.Forms.OpenFileDialog())
            {
                d.Filter = "Шаблон матрицы (*.xlsx)|*.xlsx";
                if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                _s.MatrixTemplatePath = d.FileName;
                // The sheet name is cleared because the new workbook may not have the old sheet;
                // it then starts on its first sheet.
                _s.MatrixSheetName = string.Empty;
                // Reloads the sheet list and reads the new template.
                RefreshFields();
            }
        }

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The title bar is themed here because the window handle exists from SourceInitialized
            // on.
            Core.Themes.ThemeManager.TitleBar(this);
        }
    }
}
