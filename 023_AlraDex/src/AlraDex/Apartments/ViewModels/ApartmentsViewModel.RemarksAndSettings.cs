/*
 * Turns remark rows from the check, assembly, calc, numbering and classify stages into rooms to
 * highlight and into commands that fix, show, write or delete them. It also exports the apartment
 * report to Excel or CSV and exposes the apartment settings as bound properties that read and
 * write the shared Settings object. Two setting properties save as soon as they change; the others
 * only raise change notifications. When the whole Settings object is swapped, by applying,
 * importing or syncing a profile, RefreshAfterSettingsReplaced must run so that every binding and
 * section rereads the new object. Profiles travel as XML files or come from a shared company
 * folder through OrgSync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core.Watch;
using System.Windows;
using System.Windows.Input;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;
using AlraDex.Core;
using AlraDex.Core.Export;
using AlraDex.Core.Presets;
using AlraDex.Core.Views;
using UiCommand = AlraDex.Core.Views.UiCommand;

namespace AlraDex.Apartments.ViewModels
{
    /// <summary>Модель окна «Квартирография»</summary>
    public partial class ApartmentsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        /// <summary>
        /// Gathers element ids from each remark's source row. Rows whose rooms are not resolved
        /// give a key instead, and those keys are turned into rooms of the document before
        /// everything is shown on the view together.
        /// </summary>
        private void ShowRemarksOnView(IList<RemarkRow> selected)
        {
            // A null or empty selection falls back to every remark that passes the current stage
            // filter, so the action also works with nothing selected.
            IList<RemarkRow> src = selected != null && selected.Count > 0
                ? selected
                : Remarks.Where(r => RemarkRules.Passes(r.Stage, _remarkFilter)).ToList();
            var ids = new List<ElementId>();
            var keys = new List<string>();
            foreach (RemarkRow row in src)
            {
                object origin = row.Source;
                switch (origin)
                {
                    case CheckIssueRow iss:
                        ids.AddRange(iss.RoomIds);
                        break;
                    case AssemblyProblemRow pr:
                        // Uses the room id when the problem has one, otherwise the row's own id.
                        ids.Add(pr.RoomId ?? pr.Id);
                        break;
                    case CalcRowViewModel cr:
                        // Null rooms are skipped. Without an entry there are no rooms to take, so
                        // the row's key is kept for a document lookup below.
                        if (cr.Entry != null) ids.AddRange(cr.Entry.Rooms.Where(x => x != null).Select(x => x.Id));
                        else keys.Add(cr.Key);
                        break;
                    case NumberingRow nr:
                        // Same pattern as the calc row: rooms of the plan's apartment when it
                        // exists, otherwise the key.
                        if (nr.Plan != null && nr.Plan.Apartment != null) ids.AddRange(nr.Plan.Apartment.Rooms.Where(x => x != null).Select(x => x.Id));
                        else keys.Add(nr.Key);
                        break;
                    case ClassifyPlanRow cp:
                        // A classify plan without an apartment adds nothing; unlike the rows
                        // above, it has no key fallback.
                        if (cp.Plan.Apartment != null) ids.AddRange(cp.Plan.Apartment.Rooms.Where(x => x != null).Select(x => x.Id));
                        break;
                    case ClassifyIssueRow cli:
                        keys.Add(cli.Issue.Key);
                        break;
                }
            }
            // Key lookups need an open document; with none, keys are dropped and only the directly
            // collected ids are shown.
            if (_doc != null)
            {
                // Blank keys are skipped and duplicates removed ordinally, so each key queries the
                // document once; the ids from different keys are simply appended.
                foreach (string key in keys.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.Ordinal))
                    ids.AddRange(QuickFix.RoomsWithKey(_doc, key, Settings).Select(r => r.Id));
            }
            ShowOnView(ids);
        }

        /// <summary>
        /// Builds the button for one fix action: label, tooltip, a getter for the command, and the
        /// source row. The command is passed as a lambda, so the command property is read when the
        /// getter is called, not here. Any action not listed returns null.
        /// </summary>
        internal RemarkFix FixFor(RemarkRow row, FixActions action)
        {
            object src = row.Source;
            switch (action)
            {
                case FixActions.Purpose:
                case FixActions.Name:
                case FixActions.Value:
                    // Three different actions share the row's own write command and tip.
                    return new RemarkFix("Записать", row.WriteTip, () => row.WriteCommand, src);
                case FixActions.PurposeByMatrix:
                    // The tip comes from the check issue; for any other source the cast gives null
                    // and the tip is null.
                    return new RemarkFix("По матрице", (src as CheckIssueRow)?.MatrixTip, () => CheckPurposeByMatrixCommand, src);
                case FixActions.AddToMatrix:
                    return new RemarkFix("В матрицу", "Добавить имя в матрицу помещений и открыть «Источники»: там задают тип помещения и коэффициент",
                        () => row.Stage == RemarkStage.Calc ? CalcAddToMatrixCommand : CheckAddToMatrixCommand, src);
                case FixActions.Split:
                    return new RemarkFix("Развести", "Дать новый ID квартирам, созданным позже. Квартира, созданная раньше, сохранит ID",
                        () => ByStage(row, CheckSplitCommand, CalcSplitCommand, NumberingSplitCommand, ClassifySplitCommand), src);
                case FixActions.MultiLevel:
                    return new RemarkFix("В многоуровневую", "Это одна квартира на нескольких уровнях: записать «Количество уровней» и пересчитать её",
                        () => ByStage(row, CheckMultiLevelCommand, CalcMultiLevelCommand, NumberingMultiLevelCommand, ClassifyMultiLevelCommand), src);
                case FixActions.CreateParams:
                    return new RemarkFix("Создать параметры", "Создать недостающие параметры, как кнопка «Создать недостающие» в разделе «Параметры». Если параметр в проекте уже есть, откроется этот раздел", () => CheckCreateParamsCommand, src);
                case FixActions.OpenParams:
                    return new RemarkFix("Параметры", "Открыть раздел «Параметры»: свяжите назначение с текстовым параметром помещений", () => CheckOpenParamsCommand, src);
                case FixActions.AddToApartment:
                    return new RemarkFix("Добавить в квартиру", "Отметить строку и указать в модели помещение квартиры, в которую добавить это помещение", () => AssemblyAddRowCommand, src);
                case FixActions.OpenMatrix:
                    return new RemarkFix("Открыть матрицу", (src as CalcRowViewModel)?.OpenMatrixTip, () => CalcOpenMatrixCommand, src);
                case FixActions.OpenCheck:
                    return new RemarkFix("Проверка", "Открыть «Проверку»: там помещению без имени записывают имя", () => CalcOpenCheckCommand, src);
                case FixActions.OpenEditor:
                    return new RemarkFix("Редактор", (src as NumberingRow)?.EditorTip, () => NumberingOpenEditorCommand, src);
                case FixActions.ClassifyRow:
                    return new RemarkFix("Добавить строку", (src as ClassifyPlanRow)?.AddRowTip, () => ClassifyAddRowCommand, src);
                case FixActions.OpenTable:
                    var opt = src as ClassifyIssueRow;
                    // The label is taken from the classify issue when the source is one, otherwise
                    // a fixed label is used.
                    return new RemarkFix(opt != null ? opt.OpenTableText : "Открыть таблицу", opt?.OpenTableTip, () => ClassifyOpenTableCommand, src);
                case FixActions.EnableTables:
                    return new RemarkFix("Отметить все", "Отметить участвующими все таблицы условий и проверить условия заново", () => ClassifyEnableTablesCommand, src);
                case FixActions.NewTable:
                    return new RemarkFix("Новая таблица", "Создать таблицу условий, как кнопка «Новая» в разделе «Классификация»", () => ClassifyNewTableCommand, src);
            }
            return null;
        }

        /// <summary>
        /// Picks one of four commands by the row's stage and returns null for any other stage
        /// value.
        /// </summary>
        private static ICommand ByStage(RemarkRow row, ICommand check, ICommand calc, ICommand numbering, ICommand classify)
        {
            switch (row.Stage)
            {
                case RemarkStage.Check:
                    return check;
                case RemarkStage.Calc:
                    return calc;
                case RemarkStage.Numbering:
                    return numbering;
                case RemarkStage.Classify:
                    return classify;
            }
            return null;
        }

        /// <summary>
        /// Chooses the show command from the runtime type of the remark's source row; an unmatched
        /// type gives null.
        /// </summary>
        internal ICommand ShowCommandFor(RemarkRow row)
        {
            switch (row.Source)
            {
                case CheckIssueRow _: return ShowIssueCommand;
                case AssemblyProblemRow _: return ShowProblemCommand;
                case CalcRowViewModel _: return ShowCalcRowCommand;
                case NumberingRow _: return ShowNumberRowCommand;
                case ClassifyPlanRow _: return ShowClassifyRowCommand;
                case ClassifyIssueRow _: return ShowClassifyIssueCommand;
            }
            return null;
        }

        /// <summary>
        /// Only check issues, calc rows and numbering rows have a write command; every other source
        /// gets null.
        /// </summary>
        internal ICommand WriteCommandFor(RemarkRow row)
        {
            switch (row.Source)
            {
                case CheckIssueRow _: return CheckWriteCommand;
                case CalcRowViewModel _: return CalcWritePurposeCommand;
                case NumberingRow _: return NumberingWriteValueCommand;
            }
            return null;
        }

        internal ICommand DeleteCommandFor(RemarkRow row)
        {
            // Only check issues can be deleted from the remarks list.
            return row.Source is CheckIssueRow ? DeleteIssueCommand : null;
        }

        #region Ведомость квартир

        public ICommand ReportCommand { get; private set; }

        private void InitReportCommands()
        {
            // The command is enabled only while there are apartment entries to report.
            ReportCommand = new UiCommand(_ => ExportReport(), _ => _entries.Count > 0);
        }

        /// <summary>Выгружает ведомость квартир в Excel или CSV, как «Спецификация матрицы»</summary>
        private void ExportReport()
        {
            // Repeats the CanExecute test because the method can run even when the command state
            // is stale.
            if (_entries.Count == 0) return;
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Ведомость квартир",
                Filter = "Книга Excel (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv",
                FileName = "Ведомость квартир.xlsx"
            };
            if (dlg.ShowDialog() != true) return;

            // Tables are built before the format is known. For CSV, each table becomes its own
            // file through CsvPaths; for xlsx, all tables go into the one chosen book.
            var tables = ReportService.Build(_entries);
            bool csv = dlg.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);
            var paths = csv ? ReportService.CsvPaths(dlg.FileName, tables) : new List<string> { dlg.FileName };
            // Every target path is tested before anything is written, so a single busy file stops
            // the whole export with no file touched.
            var locked = paths.FirstOrDefault(IsLocked);
            if (locked != null)
            {
                TelretiaDialog.Message(OwnerWindow, "Файл «" + System.IO.Path.GetFileName(locked)
                    + "» занят (открыт в другой программе). Закройте его и повторите.", "AlraDex: Квартирография");
                return;
            }
            try
            {
                if (csv)
                {
                    // Pairs each table with the path at the same index in paths.
                    for (int i = 0; i < tables.Count; i++)
                        TableWriter.WriteCsv(tables[i].Header, tables[i].Rows, paths[i]);
                }
                else TableWriter.WriteXlsx(tables, dlg.FileName);
                // A single path names the chosen file. Several CSV paths are listed by their file
                // names, for example "a.csv, b.csv".
                Say(paths.Count == 1
                    ? "Ведомость записана: " + System.IO.Path.GetFileName(dlg.FileName)
                    : "Ведомость записана в файлы: " + string.Join(", ", paths.Select(System.IO.Path.GetFileName)));
                Toast("Квартир в ведомости: " + _entries.Count);
            }
            catch (Exception ex)
            {
                // Any write error lands here. With CSV, files already written before the failing
                // one stay on disk.
                TelretiaDialog.Message(OwnerWindow, "Не удалось записать ведомость: " + RevitErrors.Explain(ex), "AlraDex: Квартирография");
            }
        }

        /// <summary>Проверяет, занят ли файл</summary>
        private static bool IsLocked(string path)
        {
            // A missing file counts as free, so a new export target never blocks.
            if (!System.IO.File.Exists(path)) return false;
            try
            {
                // Opening with FileShare.None fails while another process holds the file open. The
                // handle is closed at once, and the file's content is never read or changed.
                using (System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None)) { }
                return false;
            }
            catch (System.IO.IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        #endregion

        #region Настройки

        /// <summary>
        /// Saved immediately on change, unlike most settings below, which are only kept in the
        /// Settings object here.
        /// </summary>
        public bool AutoCalcEnabled
        {
            get { return Settings.AutoCalcEnabled; }
            set
            {
                Settings.AutoCalcEnabled = value;
                Notify(nameof(AutoCalcEnabled));
                Settings.Save();
            }
        }

        public bool NewIdForCopies
        {
            get { return Settings.NewIdForCopies; }
            set
            {
                Settings.NewIdForCopies = value;
                Notify(nameof(NewIdForCopies));
                Settings.Save();
            }
        }

        /// <summary>Описание проблемы внешних служб</summary>
        public string ServicesProblem { get { return ApartmentsSession.Problem; } }
        /// <summary>
        /// Both properties read the session's problem on every get; ServicesChanged raises them
        /// together so the text and its visibility stay in step.
        /// </summary>
        public bool HasServicesProblem { get { return !string.IsNullOrEmpty(ApartmentsSession.Problem); } }
        private void ServicesChanged()
        {
            Notify(nameof(ServicesProblem));
            Notify(nameof(HasServicesProblem));
        }

        public ICommand ExportProfileCommand { get; private set; }
        public ICommand ImportProfileCommand { get; private set; }
        public ICommand PickOrgFolderCommand { get; private set; }
        public ICommand SyncOrgCommand { get; private set; }

        private void InitSettingsCommands()
        {
            ExportProfileCommand = new UiCommand(_ => ExportProfile());
            ImportProfileCommand = new UiCommand(_ => ImportProfile());
            PickOrgFolderCommand = new UiCommand(_ => PickOrgFolder());
            // Sync is enabled only once a company folder has been set.
            SyncOrgCommand = new UiCommand(_ => SyncOrg(true), _ => !string.IsNullOrWhiteSpace(OrgFolder));
        }

        public string ApartmentPurposes
        {
            get { return Settings.ApartmentPurposes; }
            set { Settings.ApartmentPurposes = value; Notify(nameof(ApartmentPurposes)); }
        }

        public string AllowedPurposes
        {
            get { return Settings.AllowedPurposes; }
            set { Settings.AllowedPurposes = value; Notify(nameof(AllowedPurposes)); }
        }

        public bool UseTypicalFloors
        {
            get { return Settings.UseTypicalFloors; }
            set { Settings.UseTypicalFloors = value; Notify(nameof(UseTypicalFloors)); }
        }

        public bool CalcLocked
        {
            get { return Settings.CalcLocked; }
            set { Settings.CalcLocked = value; Notify(nameof(CalcLocked)); }
        }

        public bool KeepTypes
        {
            get { return Settings.KeepTypes; }
            // Notifies through KeepTypesProperty rather than nameof; RefreshAfterSettingsReplaced
            // uses the same name.
            set { Settings.KeepTypes = value; Notify(KeepTypesProperty); }
        }

        public bool KeepManualFactor
        {
            get { return Settings.KeepManualFactor; }
            set { Settings.KeepManualFactor = value; Notify(nameof(KeepManualFactor)); }
        }

        public int RoundDigits
        {
            get { return Settings.RoundDigits; }
            set { Settings.RoundDigits = value; Notify(nameof(RoundDigits)); }
        }

        public bool FactorOnRounded
        {
            get { return Settings.FactorOnRounded; }
            set { Settings.FactorOnRounded = value; Notify(nameof(FactorOnRounded)); }
        }

        public AreaPick LivingPick
        {
            get { return Settings.LivingPick; }
            set { Settings.LivingPick = value; Notify(nameof(LivingPick)); }
        }

        public AreaPick InnerPick
        {
            get { return Settings.InnerPick; }
            set { Settings.InnerPick = value; Notify(nameof(InnerPick)); }
        }

        public AreaPick TotalPick
        {
            get { return Settings.TotalPick; }
            set { Settings.TotalPick = value; Notify(nameof(TotalPick)); }
        }

        public NumberFormat RoomNumberFormat
        {
            get { return Settings.RoomNumberFormat; }
            set { Settings.RoomNumberFormat = value; Notify(nameof(RoomNumberFormat)); }
        }

        public AffixSource RoomPrefixSource
        {
            get { return Settings.RoomPrefixSource; }
            set { Settings.RoomPrefixSource = value; Notify(nameof(RoomPrefixSource)); }
        }

        public string RoomPrefix
        {
            get { return Settings.RoomPrefix; }
            set { Settings.RoomPrefix = value; Notify(nameof(RoomPrefix)); }
        }

        public AffixSource RoomSuffixSource
        {
            get { return Settings.RoomSuffixSource; }
            set { Settings.RoomSuffixSource = value; Notify(nameof(RoomSuffixSource)); }
        }

        public string RoomSuffix
        {
            get { return Settings.RoomSuffix; }
            set { Settings.RoomSuffix = value; Notify(nameof(RoomSuffix)); }
        }

        public bool RoomNumberPerLevel
        {
            get { return Settings.RoomNumberPerLevel; }
            set { Settings.RoomNumberPerLevel = value; Notify(nameof(RoomNumberPerLevel)); }
        }

        public bool UseSystemNumber
        {
            get { return Settings.UseSystemNumber; }
            set { Settings.UseSystemNumber = value; Notify(nameof(UseSystemNumber)); }
        }

        /// <summary>Общая папка компании с профилями и наборами источников</summary>
        public string OrgFolder
        {
            get { return Settings.OrgFolder; }
            // Null becomes an empty string and whitespace is trimmed, so "  " is stored as empty
            // and the IsNullOrWhiteSpace checks treat it as no folder.
            set { Settings.OrgFolder = (value ?? string.Empty).Trim(); Notify(nameof(OrgFolder)); }
        }

        /// <summary>
        /// Serializes the current settings to XML.
        /// </summary>
        private string Capture()
        {
            return Settings.ToXml();
        }

        /// <summary>
        /// Replaces the settings with the profile XML. SyncSource is called first, while the old
        /// object is still in place. The old object is kept so KeepPersonal can carry values from
        /// it into the new one. ActiveProfile becomes the selected preset name, or empty when there
        /// are no presets or none is selected.
        /// </summary>
        private void ApplyProfile(string body)
        {
            SyncSource();
            ApartmentsSettings before = Settings;
            Settings = ApartmentsSettings.FromXml(body);
            Settings.ActiveProfile = Presets == null ? string.Empty : (Presets.Selected ?? string.Empty);
            KeepPersonal(Settings, before);
            // Must run last, after the new object is complete, since everything it triggers reads
            // Settings.
            RefreshAfterSettingsReplaced();
        }

        /// <summary>
        /// Every setting getter reads Settings, so after the object is swapped each bound name is
        /// raised again or the window would keep showing old values. Each section then gets its own
        /// hook, followed by source selection, parameter refresh, reload and lock update in that
        /// order.
        /// </summary>
        private void RefreshAfterSettingsReplaced()
        {
            Notify(nameof(ApartmentPurposes));
            Notify(nameof(AllowedPurposes));
            Notify(nameof(UseTypicalFloors));
            Notify(nameof(CalcLocked));
            Notify(KeepTypesProperty);
            Notify(nameof(KeepManualFactor));
            Notify(nameof(RoundDigits));
            Notify(nameof(FactorOnRounded));
            Notify(nameof(LivingPick));
            Notify(nameof(InnerPick));
            Notify(nameof(TotalPick));
            Notify(nameof(RoomNumberFormat));
            Notify(nameof(RoomPrefixSource));
            Notify(nameof(RoomPrefix));
            Notify(nameof(RoomSuffixSource));
            Notify(nameof(RoomSuffix));
            Notify(nameof(RoomNumberPerLevel));
            Notify(nameof(UseSystemNumber));
            Notify(nameof(OrgFolder));
            BuildFilterRows();
            SettingsReplacedParams();
            SettingsReplacedSources();
            SettingsReplacedAssembly();
            SettingsReplacedCalc();
            SettingsReplacedEditor();
            SettingsReplacedNumbering();
            SettingsReplacedClassify();
            SettingsReplacedServices();
            SettingsReplacedHints();
            // Reselects the set named by ActiveSource, ignoring case. With no match it takes the
            // first set, or null when there are no sets.
            SelectSource(_sources.FirstOrDefault(s => string.Equals(s.Name, Settings.ActiveSource, StringComparison.CurrentCultureIgnoreCase))
                ?? _sources.FirstOrDefault());
            RefreshParameters();
            Reload();
            UpdateLock();
        }

        /// <summary>Выгружает текущие настройки в файл: их можно отправить коллеге или держать в общей папке группы</summary>
        private void ExportProfile()
        {
            // The suggested file name comes from the selected preset's base name, or a fixed
            // default when nothing is selected.
            string editing = Presets != null && !string.IsNullOrWhiteSpace(Presets.Selected) ? OrgSync.BaseName(Presets.Selected) : "Профиль квартирографии";
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Выгрузить профиль в файл",
                Filter = "Профиль квартирографии (*.xml)|*.xml",
                FileName = SafeFileName(editing) + ".xml"
            };
            if (dlg.ShowDialog() != true) return;
            // Checks the target before writing, with the same busy-file message as the report
            // export.
            if (IsLocked(dlg.FileName))
            {
                TelretiaDialog.Message(OwnerWindow, "Файл «" + System.IO.Path.GetFileName(dlg.FileName)
                    + "» занят (открыт в другой программе). Закройте его и повторите.", "AlraDex: Квартирография");
                return;
            }
            try
            {
                // Called before Settings is serialized, as in ApplyProfile.
                SyncSource();
                // The XML declaration is rewritten to utf-8 so it matches the bytes written below,
                // which are UTF-8 without a byte-order mark.
                string xml = Settings.ToXml().Replace("encoding=\"utf-16\"", "encoding=\"utf-8\"");
                System.IO.File.WriteAllText(dlg.FileName, xml, new System.Text.UTF8Encoding(false));
                Say("Профиль выгружен: " + System.IO.Path.GetFileName(dlg.FileName));
                Toast("Файл записан");
            }
            catch (Exception ex)
            {
                TelretiaDialog.Message(OwnerWindow, "Не удалось записать файл: " + RevitErrors.Explain(ex), "AlraDex: Квартирография");
            }
        }

        /// <summary>Имя файла без запрещённых символов</summary>
        private static string SafeFileName(string name)
        {
            // A blank name falls back to the default. Each character invalid in a file name
            // becomes an underscore, so "Тип: 1" gives "Тип_ 1".
            string result = string.IsNullOrWhiteSpace(name) ? "Профиль квартирографии" : name.Trim();
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) result = result.Replace(c, '_');
            return result;
        }

        /// <summary>Загружает файл настроек, выгруженный коллегой, общей папкой или флешкой</summary>
        private void ImportProfile()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Загрузить профиль из файла",
                Filter = "Профиль квартирографии (*.xml)|*.xml"
            };
            if (dlg.ShowDialog() != true) return;
            string text;
            // A read failure is reported and nothing changes.
            try { text = System.IO.File.ReadAllText(dlg.FileName); }
            catch (Exception ex)
            {
                TelretiaDialog.Message(OwnerWindow, "Не удалось прочитать файл: " + RevitErrors.Explain(ex), "AlraDex: Квартирография");
                return;
            }
            ApartmentsSettings imported;
            // The root element is checked first, then the full parse. Either failure gives the
            // same message, and no preset is saved.
            if (!IsProfileXml(text) || !ApartmentsSettings.TryFromXml(text, out imported))
            {
                TelretiaDialog.Message(OwnerWindow, "В файле «" + System.IO.Path.GetFileName(dlg.FileName) + "» нет профиля квартирографии.", "AlraDex: Квартирография");
                return;
            }
            // The profile name defaults to the file name without its extension; a cancel or blank
            // answer stops the import.
            string name = NameInput.Ask(OwnerWindow, "Имя профиля", System.IO.Path.GetFileNameWithoutExtension(dlg.FileName), "AlraDex: загрузить профиль");
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            // A stored profile with the same name, compared without regard to case, is replaced
            // only after confirmation.
            if (PresetStore.Load(PresetKey).Any(p => string.Equals(p.Key, name, StringComparison.CurrentCultureIgnoreCase))
                && !TelretiaDialog.Confirm(OwnerWindow, "Профиль «" + name + "» уже есть. Заменить его настройками из файла?", "AlraDex: Квартирография"))
                return;
            // ActiveProfile is cleared before the imported settings are stored under the new name.
            imported.ActiveProfile = string.Empty;
            PresetStore.Save(PresetKey, name, imported.ToXml());
            // The preset list is rebuilt with the imported name and true, the same call SyncOrg
            // makes when the active profile has changed.
            CreatePresets(name, true);
            Say("Профиль загружен: " + name);
        }

        /// <summary>Файл — профиль квартирографии</summary>
        private static bool IsProfileXml(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            try
            {
                // DTDs are prohibited and comments ignored. MoveToContent skips the declaration
                // and whitespace to reach the root element, whose local name decides the answer;
                // any parse error gives false.
                var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, IgnoreComments = true };
                using (var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(text), settings))
                {
                    reader.MoveToContent();
                    return reader.LocalName == "ApartmentsSettings";
                }
            }
            catch { return false; }
        }

        /// <summary>Просит папку компании: профили и наборы появляются в списках без перезапуска</summary>
        private void PickOrgFolder()
        {
            // The current folder is offered as the starting point; a cancel leaves OrgFolder
            // unchanged.
            string picked = FolderPicker.Pick("Общая папка компании с профилями и наборами источников", OrgFolder);
            if (string.IsNullOrWhiteSpace(picked)) return;
            OrgFolder = picked;
            // Syncs at once with loud reporting, so problems with the files show up right after
            // the folder is chosen.
            SyncOrg(true);
        }

        /// <summary>Подхватывает изменения общей папки</summary>
        /// <param name="loud">Покажет диалог с проблемами файлов; при запуске молчит</param>
        private void SyncOrg(bool loud)
        {
            // Without a company folder the sync does nothing, which is also the state the
            // SyncOrgCommand guard relies on.
            if (string.IsNullOrWhiteSpace(OrgFolder)) return;
            SyncSource();
            // The active set's name is remembered before the sync, because _sources is passed to
            // OrgSync and the active set is found again by name afterwards.
            string activeName = _activeSource != null ? _activeSource.Name : null;
            IntPtr owner = IntPtr.Zero;
            // If the window handle cannot be read, the sync runs with a zero owner.
            try { owner = OwnerWindow != null ? new System.Windows.Interop.WindowInteropHelper(OwnerWindow).Handle : IntPtr.Zero; }
            catch { owner = IntPtr.Zero; }
            OrgSyncResult result = OrgSync.Run(OrgFolder, _sources, owner, 15000);
            // Source sets are saved and reselected only when the sync reports changed sets.
            // Reselection happens only when the object found by the old name differs from the
            // current one.
            if (result.Sets > 0)
            {
                SourceStore.Save(Sources);
                SourceSet keep = _sources.FirstOrDefault(s => string.Equals(s.Name, activeName, StringComparison.CurrentCultureIgnoreCase));
                if (keep != null && !ReferenceEquals(keep, _activeSource)) SelectSource(keep);
            }
            if (result.Profiles > 0)
            {
                string activeProfile = Settings.ActiveProfile;
                // The active profile is overwritten only when it is set and appears among the
                // changed profiles. Otherwise the list is rebuilt with a null name and no
                // overwrite.
                bool overwrite = !string.IsNullOrEmpty(activeProfile) && result.ChangedProfiles.Contains(activeProfile);
                CreatePresets(overwrite ? activeProfile : null, overwrite);
            }
            // Only a loud sync shows a dialog, listing at most ten problems after the summary. The
            // summary goes to the status line in every case.
            if (loud && result.Problems.Count > 0)
                TelretiaDialog.Message(OwnerWindow, result.Summary + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Problems.Take(10)), "AlraDex: Квартирография");
            Say(result.Summary);
            // The toast counts changed profiles plus changed sets, for example 2 + 1 gives 3.
            if (result.Changed) Toast("Обновлено из общей папки: " + (result.Profiles + result.Sets));
        }

        public ICommand AddSourceCommand { get; private set; }
        public ICommand CopySourceCommand { get; private set; }

        #endregion
    }
}
