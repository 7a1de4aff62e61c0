/*
 * Groups rooms into apartments by one identifier parameter, shows one row per apartment per level,
 * and creates or updates cropped plan views for the rows the user picks. Settings holds every
 * editable value, and RefreshAfterSettings copies it into the text fields; ApplyProfile replaces
 * Settings when a preset or imported profile is applied. Find calls ApartmentViewService.Find and
 * keeps the result in _found, together with a RoomBook and the design option that was active at
 * the time. BuildRows merges the found targets into Rows by key, so check marks survive each
 * rebuild. Create runs a fresh search and applies it to the chosen keys, then records which rows
 * it created or updated so that undo can hide those marks. Model edits arrive through Matters,
 * ModelChanged and RevitChanged, which refresh the parameter and template lists, rebuild only the
 * apartments the book reports as touched, or repeat the whole search when the design option
 * changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;
using AlraDex.Core.Dialogs;
using AlraDex.Core.Elements;
using AlraDex.Core.Presets;
using AlraDex.Core.Telemetry;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;

namespace AlraDex.Apartments.ViewModels
{
    using ApartmentRooms = AlraDex.Apartments.Services.ApartmentRooms;

    /// <summary>
    /// «Виды квартир». Квартира — помещения с одним значением параметра; на каждом её уровне свой
    /// план, обрезанный по границе помещений.
    /// </summary>
    public class ApartmentViewsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        /// <summary>
        /// Holds every value the window edits. ApplyProfile replaces the whole instance, and
        /// RefreshAfterSettings then pushes the new values into the backing text fields.
        /// </summary>
        public ApartmentViewsSettings Settings { get; private set; }
        /// <summary>
        /// ImportProfile replaces this bar with a new instance and raises a change notification, so
        /// the bar's list includes a profile that was just saved.
        /// </summary>
        public PresetBarViewModel Presets { get; private set; }
        public System.Windows.Window OwnerWindow { get; set; }

        private const string ToolKey = "apartment-views";
        private const string Title = "AlraDex: Виды квартир";

        /// <summary>
        /// Six corners of the crop outline on the preview, in preview pixels. CropOut holds, at the
        /// same index, the diagonal direction in which each corner moves as the offset grows, so
        /// both arrays must keep the same length and corner order.
        /// </summary>
        private static readonly System.Windows.Point[] CropFace =
            { new System.Windows.Point(60, 30), new System.Windows.Point(140, 30), new System.Windows.Point(140, 70),
              new System.Windows.Point(180, 70), new System.Windows.Point(180, 130), new System.Windows.Point(60, 130) };
        private static readonly System.Windows.Vector[] CropOut =
            { new System.Windows.Vector(-1, -1), new System.Windows.Vector(1, -1), new System.Windows.Vector(1, -1),
              new System.Windows.Vector(1, -1), new System.Windows.Vector(1, 1), new System.Windows.Vector(-1, 1) };

        /// <summary>Контур обрезки тащат мышью по макету: миллиметров на один пиксель макета.</summary>
        public const double CropMmPerPx = 25;

        /// <summary>Наибольшее смещение контура на макете, в пикселях.</summary>
        public const double CropMaxPx = 20;

        /// <summary>
        /// Category built from a raw numeric value. OptionsChanged treats any change that touches
        /// this category as a reason to repeat the whole search.
        /// </summary>
        private static readonly BuiltInCategory OptionCategory = (BuiltInCategory)(-2006114);

        private static string DefaultIdParameter(Document doc)
        {
            // Starts from the identifier name that ApartmentParams reports for "id". This name is
            // returned whenever loading or resolving the apartment settings throws.
            string id = ApartmentParams.Find("id").Name;
            try
            {
                var s = ApartmentsSettings.Load();
                ParamService.Resolve(doc, s);
                // A non-blank name from the resolved apartment settings wins, trimmed. A blank
                // name falls back to the built-in one.
                string own = s.ParamName("id");
                return string.IsNullOrWhiteSpace(own) ? id : own.Trim();
            }
            catch { return id; }
        }

        /// <summary>
        /// Remembers the template choice across model reloads. ReadTemplates asks it whether the
        /// choice was kept, replaced or returned. A pick made by the user calls Forget so that the
        /// remembered choice is dropped.
        /// </summary>
        private readonly ChoiceKeeper<long> _templateChoice = new ChoiceKeeper<long>();

        /// <summary>
        /// Raw text of the identifier field, untrimmed. EffectiveId trims it and falls back to
        /// _defaultId when it is blank.
        /// </summary>
        private string _idText = string.Empty;

        /// <summary>
        /// The ViewTemplate and LevelFilter setters pass each value through Offer and ignore any
        /// value it rejects. Option rebuilds run inside a scope returned by Rebuild.
        /// </summary>
        private readonly ListChoice<string> _templateList = new ListChoice<string>();
        private readonly ListChoice<string> _levelList = new ListChoice<string>();
        /// <summary>
        /// Kept exactly as typed. Settings.Scale changes only when this text parses into the
        /// allowed range.
        /// </summary>
        private string _scaleText = string.Empty;
        private string _offsetText = string.Empty;
        private string _search = string.Empty;
        public ObservableCollection<ApartmentViewRow> Rows { get; } = new ObservableCollection<ApartmentViewRow>();

        /// <summary>
        /// While DeliveryGuard.Active, this holds the checked rows that dropped out of a rebuild,
        /// keyed by row key and carrying their room numbers. TakeChecked looks a target up here so
        /// that a row which comes back can be checked again.
        /// </summary>
        private readonly RowReserve<string, GoneRow<ApartmentViewRow>> _checkedGone =
            GoneRows.Reserve<string, ApartmentViewRow>(StringComparer.Ordinal);

        /// <summary>
        /// An empty string means "all levels". Any other value is a LevelKey string.
        /// </summary>
        private string _levelFilter = string.Empty;

        /// <summary>
        /// Level counterpart of _templateChoice. RebuildLevels uses it to keep, return or drop the
        /// level filter after the options change.
        /// </summary>
        private readonly ChoiceKeeper<string> _levelChoice =
            new ChoiceKeeper<string>(StringComparer.Ordinal);

        private string _statusText = string.Empty;
        private string _toastMessage = string.Empty;

        /// <summary>
        /// SetTemplates rebuilds these three lists together. _templateIds lets ListsMatter and
        /// WatchLists notice when a listed template is deleted.
        /// </summary>
        private List<View> _templates = new List<View>();
        private List<ElementId> _templateIds = new List<ElementId>();
        private List<TemplateInfo> _templateInfos = new List<TemplateInfo>();
        /// <summary>
        /// Names of views deleted in the model, keyed by view id number. BackViews reports a name
        /// once a row points at that id again and removes the entry when it does.
        /// </summary>
        private readonly RowReserve<long, string> _viewsGone = new RowReserve<long, string>();

        /// <summary>
        /// Created or Updated states from the last Create, keyed by row key. _runUndoDepth and
        /// _runUndoKnown decide whether ApplyRunMarks shows these states or clears them. Find
        /// empties this dictionary.
        /// </summary>
        private Dictionary<string, ViewState> _runMarks = new Dictionary<string, ViewState>(StringComparer.Ordinal);
        private int _runUndoDepth;
        private bool _runUndoKnown = true;
        /// <summary>
        /// Transaction names that FollowRunUndo passes to UndoDepth, so that only undo and redo of
        /// these transactions move the depth counter.
        /// </summary>
        private static readonly string[] RunTransactions = { "AlraDex: виды квартир" };

        public ApartmentViewsViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc?.Document;
            Settings = ApartmentViewsSettings.Load();
            // Must run before RefreshAfterSettings: a blank saved identifier is shown as
            // _defaultId, and IdHint names it.
            _defaultId = DefaultIdParameter(_doc);

            _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _statusTimer.Tick += (s, e) => { (s as DispatcherTimer)?.Stop(); StatusVisible = false; };

            _maskTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            // Debounces mask edits. The NameMask setter restarts this timer, so Remask runs
            // through RevitQueue.Poll only 350 ms after the last change.
            _maskTimer.Tick += (s, e) => { (s as DispatcherTimer)?.Stop(); RevitQueue.Poll(OwnerWindow, app => Remask(), "имена видов по маске"); };

            // Formatted in the current culture so that the ScaleText parser, which uses the same
            // culture, accepts each preset.
            foreach (int v in new[] { 10, 20, 25, 50, 75, 100, 200 }) ScaleOptions.Add(v.ToString(CultureInfo.CurrentCulture));

            RowsView = CollectionViewSource.GetDefaultView(Rows);
            // A row is visible only when it passes both the level filter and the search. Null
            // items fail both checks.
            RowsView.Filter = o => PassesLevel(o as ApartmentViewRow) && PassesSearch(o as ApartmentViewRow);

            // Find and Create are disabled without a document, and Create also needs at least one
            // row. Counters re-queries these conditions through InvalidateRequerySuggested.
            FindCommand = new RelayCommand(_ => Find(manual: true), _ => _doc != null);
            CreateCommand = new RelayCommand(_ => Create(), _ => _doc != null && Rows.Count > 0);
            OpenViewCommand = new RelayCommand(p => OpenView(p as ApartmentViewRow), null);
            ShowApartmentCommand = new RelayCommand(p => ShowApartment(p as ApartmentViewRow), null);
            CopyIdsCommand = new RelayCommand(p => CopyIds(p as ApartmentViewRow), null);
            ExportProfileCommand = new UiCommand(_ => ExportProfile(), (Predicate<object>)null);
            ImportProfileCommand = new UiCommand(_ => ImportProfile(), (Predicate<object>)null);

            // Must come before RefreshAfterSettings, because RebuildTemplateOptions matches the
            // saved template name against _templateInfos. Without the lists, a saved template
            // would show as missing from the model.
            LoadModelLists();
            RefreshAfterSettings();

            // Capture and ApplyProfile let the bar read the current settings as XML and apply a
            // selected profile.
            Presets = new PresetBarViewModel(ToolKey, Capture, ApplyProfile, true);

            // The first search is not manual: it skips refreshing the lists, the status message
            // and the toast.
            Find(manual: false);
        }

        private void LoadModelLists()
        {
            // The lists are cleared first, so with no document they stay empty.
            RoomParameters.Clear();
            SetTemplates(new List<View>());
            if (_doc == null) return;
            try
            {
                foreach (string name in ApartmentViewService.RoomParameterNames(_doc)) RoomParameters.Add(name);
                SetTemplates(ApartmentViewService.PlanTemplates(_doc));
            }
            catch (Exception ex) { Say("Не удалось прочитать параметры и шаблоны модели: " + RevitErrors.Explain(ex)); }
        }

        private void SetTemplates(List<View> templates)
        {
            // A null list is treated as empty. Templates whose Name or Id throws are skipped, so
            // they appear in neither _templateIds nor the infos.
            _templates = templates ?? new List<View>();
            _templateIds = new List<ElementId>();
            var infos = new List<TemplateInfo>();
            foreach (View t in _templates)
            {
                string name;
                ElementId id;
                try
                {
                    name = t.Name;
                    id = t.Id;
                    _templateIds.Add(id);
                }
                catch { continue; }
                // Each template's id number and whether it controls scale are stored here, so
                // later lookups need not read the View again.
                infos.Add(new TemplateInfo
                {
                    Id = ElementIds.Number(id),
                    Name = name ?? string.Empty,
                    ControlsScale = ApartmentViewService.TemplateControlsScale(t)
                });
            }
            _templateInfos = infos;
        }

        private string ReadTemplates(List<View> templates)
        {
            // The selection is captured before SetTemplates replaces the lists, because
            // SelectedTemplateInfo reads _templateInfos.
            var was = SelectedTemplateInfo;
            SetTemplates(templates);
            string note = null;

            // Passes whether a template was selected, its id number (0 when none), and the ids now
            // in the model. The keeper's decision comes back as a step, with the chosen id in
            // chosen.
            ChoiceStep step = _templateChoice.Next(was != null, was != null ? was.Id : 0L,
                _templateInfos.Select(t => t.Id), out long chosen);
            switch (step)
            {
                case ChoiceStep.Replaced:
                    // Replaced: the selected template's id is no longer in the model, so only a
                    // note is produced and Settings keeps the old name.
                    note = "Шаблона «" + was.Name + "» больше нет в модели";
                    break;
                case ChoiceStep.Kept:
                case ChoiceStep.Returned:
                    var found = _templateInfos.FirstOrDefault(t => t.Id == chosen);
                    // Kept or Returned: the chosen id's current name is written back, so a
                    // template renamed in the model stays selected.
                    if (found != null) Settings.ViewTemplate = found.Name;
                    if (found != null && step == ChoiceStep.Returned) note = ReturnNotes.Template(found.Name);
                    break;
            }

            // Runs after Settings.ViewTemplate has been updated, so the options and the selection
            // match the name chosen above.
            RebuildTemplateOptions();
            return note;
        }

        // ------------------------------------------------- идентификатор

        public string IdParameter
        {
            get => _idText;
            set
            {
                // A null value is stored as empty. Only the trimmed text is compared with the
                // default and saved.
                _idText = value ?? string.Empty;
                string now = _idText.Trim();
                // The default name is saved as empty, so the settings keep following _defaultId.
                // With default "ID", typing " ID " stores ""; the comparison is ordinal, so "id"
                // is stored as typed.
                Settings.IdParameter =
                    string.Equals(now, _defaultId, StringComparison.Ordinal) ? string.Empty : now;
                Notify(nameof(IdParameter));
                // No search runs here. Counters only refreshes the stale and empty texts, which
                // compare the list's identifier with EffectiveId.
                Counters();
            }
        }

        /// <summary>Пустое поле означает параметр по умолчанию.</summary>
        private string EffectiveId => (_idText ?? string.Empty).Trim().Length > 0 ? _idText.Trim() : _defaultId;
        /// <summary>
        /// True when the current list was built with an identifier other than the one now in
        /// effect. Create refuses to run while this holds.
        /// </summary>
        private bool Stale => _found != null && !string.Equals(_found.IdParameter, EffectiveId, StringComparison.Ordinal);

        // ------------------------------------------------- маска имени

        public string IdHint => "Помещения с одним значением параметра составляют квартиру. На каждом уровне квартиры свой вид. "
            + "Параметр ID квартирографии: «" + _defaultId + "».";
        /// <summary>
        /// Each edit restarts _maskTimer, so renaming by mask waits for typing to pause.
        /// </summary>
        public string NameMask { get => Settings.NameMask; set { Settings.NameMask = value ?? string.Empty; Notify(nameof(NameMask)); NotifyMask(); _maskTimer.Stop(); _maskTimer.Start(); } }

        /// <summary>
        /// Null when the mask is valid. Create refuses to run and Remask does nothing while this is
        /// set.
        /// </summary>
        public string MaskError => ViewNameMask.Validate(Settings.NameMask);
        public bool HasMaskError => MaskError != null;

        public string MaskHint
        {
            get
            {
                // No hint while the mask is invalid or the room parameter names are unknown.
                // Otherwise the hint lists the mask parameters that no room has; for example, a
                // mask using «Корпус» when rooms lack it lists «Корпус».
                if (HasMaskError || RoomParameters.Count == 0) return null;
                var missing = ViewNameMask.Parameters(Settings.NameMask).Where(p => !RoomParameters.Contains(p)).ToList();
                return missing.Count == 0 ? null : "Нет у помещений: " + string.Join(", ", missing.Select(m => "«" + m + "»") ) + ". Вместо них подставится пусто.";
            }
        }
        public bool HasMaskHint => MaskHint != null;

        /// <summary>Имя первого видимого вида, для примера.</summary>
        public string Preview
        {
            get
            {
                // Takes the first row in the filtered view that has a view name, so the example
                // follows the current level filter and search.
                var row = RowsView.Cast<ApartmentViewRow>().FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.Target.ViewName));
                return row != null ? "Например: " + row.Target.ViewName : string.Empty;
            }
        }
        public bool HasPreview => !string.IsNullOrEmpty(Preview);

        /// <summary>Выбранный параметр для вставки пилюлей.</summary>
        public string MaskParameter { get => _maskParameter; set { _maskParameter = value; Notify(nameof(MaskParameter)); } }

        /// <summary>
        /// Raises every property derived from the mask, so its error and hint update together.
        /// </summary>
        private void NotifyMask() { Notify(nameof(MaskError)); Notify(nameof(HasMaskError)); Notify(nameof(MaskHint)); Notify(nameof(HasMaskHint)); }

        /// <summary>
        /// Пилюля выбранного параметра — в позицию вставки. Возвращает новую позицию каретки
        /// или -1, если параметр не выбран.
        /// </summary>
        public int InsertParameter(int caret)
        {
            // Returns -1 when no parameter is chosen. Otherwise the new mask goes through the
            // NameMask setter, so validation and the debounced rename run as they would for
            // typing.
            if (string.IsNullOrWhiteSpace(MaskParameter)) { Say("Выберите параметр в списке рядом с кнопкой."); return -1; }
            int after;
            NameMask = ViewNameMask.Insert(Settings.NameMask, caret, MaskParameter, out after);
            return after;
        }

        private string _maskParameter;
        private string _scaleError;
        private string _offsetError;

        // ------------------------------------------------- шаблон, масштаб, обрезка

        public string ViewTemplate
        {
            // The getter shows the saved name through _templateList. In the setter, a manual pick
            // calls Forget so that a later reload does not bring back an earlier remembered
            // choice.
            get => _templateList.Shown(Settings.ViewTemplate);
            set
            {
                if (!_templateList.Offer(value)) return;
                _templateChoice.Forget();
                Settings.ViewTemplate = value ?? string.Empty;
                Notify(nameof(ViewTemplate));
                NotifyTemplate();
            }
        }

        /// <summary>
        /// Matched by the trimmed name, ignoring case in the current culture. Returns null for a
        /// blank name, which means no template, or for a name that no model template has.
        /// </summary>
        private TemplateInfo SelectedTemplateInfo =>
            string.IsNullOrWhiteSpace(Settings.ViewTemplate)
                ? null
                : _templateInfos.FirstOrDefault(t => string.Equals(t.Name, Settings.ViewTemplate.Trim(),
                    StringComparison.CurrentCultureIgnoreCase));

        private View SelectedTemplate()
        {
            // Finds the View with the selected template's name. A template whose Name read throws
            // counts as no match.
            TemplateInfo info = SelectedTemplateInfo;
            if (info == null) return null;
            return _templates.FirstOrDefault(t =>
            {
                try { return string.Equals(t.Name, info.Name, StringComparison.CurrentCultureIgnoreCase); }
                catch { return false; }
            });
        }

        public string TemplateError
        {
            get
            {
                // An error arises only when a name is set and no model template has it; a blank
                // name means "без шаблона".
                if (string.IsNullOrWhiteSpace(Settings.ViewTemplate) || SelectedTemplateInfo != null) return null;
                return "Шаблона «" + Settings.ViewTemplate + "» нет в модели. Выберите другой или «без шаблона».";
            }
        }
        public bool HasTemplateError => TemplateError != null;

        // Шаблон управляет масштабом: своё значение масштаба тогда не задаётся.
        public bool ScaleByTemplate => SelectedTemplateInfo != null && SelectedTemplateInfo.ControlsScale;
        public bool ScaleEditable => !ScaleByTemplate;

        private void NotifyTemplate()
        {
            Notify(nameof(TemplateError)); Notify(nameof(HasTemplateError));
            Notify(nameof(ScaleByTemplate)); Notify(nameof(ScaleEditable));
        }

        /// <summary>
        /// Puts the model's spelling of the selected template into Settings. The options are "без
        /// шаблона" with an empty value, then each template, then any saved name missing from the
        /// model, labelled "(нет в модели)" so it stays visible.
        /// </summary>
        private void RebuildTemplateOptions()
        {
            TemplateInfo selected = SelectedTemplateInfo;
            if (selected != null) Settings.ViewTemplate = selected.Name;

            var options = new List<Option<string>> { new Option<string>(string.Empty, "без шаблона") };
            foreach (TemplateInfo t in _templateInfos) options.Add(new Option<string>(t.Name, t.Name));
            if (!string.IsNullOrWhiteSpace(Settings.ViewTemplate) && selected == null)
                options.Add(new Option<string>(Settings.ViewTemplate, Settings.ViewTemplate + " (нет в модели)"));

            // Merges by value plus display text, so a renamed template counts as a new option. The
            // merge runs inside _templateList's Rebuild scope, which ends when the sync finishes.
            using (_templateList.Rebuild(Settings.ViewTemplate))
                RowSync.Apply(TemplateOptions, RowSync.Merge(TemplateOptions, options, o => o.Value + "\n" + o.Display, o => o.Value + "\n" + o.Display, o => o, null));

            // Raised after the rebuild so the combo box picks up the selection that may have been
            // normalised above.
            Notify(nameof(ViewTemplate));
            NotifyTemplate();
        }

        /// <summary>
        /// Перечитывает параметры и шаблоны модели; возвращает замечание о выбранном шаблоне.
        /// </summary>
        private string RefreshModelLists()
        {
            // Returns null without a document, or after a failed read once the failure is in the
            // status line. Otherwise it returns ReadTemplates' note about the selected template.
            if (_doc == null) return null;
            string note;
            try
            {
                // Adds the current room parameter names into the existing collection instead of
                // clearing it first as LoadModelLists does.
                NameList.Add(RoomParameters, ApartmentViewService.RoomParameterNames(_doc).ToList());
                note = ReadTemplates(ApartmentViewService.PlanTemplates(_doc));
            }
            catch (Exception ex)
            {
                Say("Не удалось прочитать параметры и шаблоны модели: " + RevitErrors.Explain(ex));
                return null;
            }
            NotifyMask();
            return note;
        }

        public string ScaleText
        {
            get => _scaleText;
            set
            {
                _scaleText = value ?? string.Empty;
                int n;
                // Accepts whole numbers from 1 to 5000 in the current culture. Text such as
                // "1:100" fails, sets the error and leaves Settings.Scale at its last valid value.
                bool ok = int.TryParse(_scaleText.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out n)
                    && n >= 1 && n <= 5000;
                // While the template controls scale, Create ignores this error, because the run
                // then does not use Settings.Scale.
                ScaleError = ok ? null : "Масштаб: целое число от 1 до 5000.";
                if (ok) Settings.Scale = n;
                Notify(nameof(ScaleText));
            }
        }
        public string ScaleError { get => _scaleError; private set { _scaleError = value; Notify(nameof(ScaleError)); Notify(nameof(HasScaleError)); } }
        public bool HasScaleError => ScaleError != null;

        public string OffsetText
        {
            get => _offsetText;
            set
            {
                _offsetText = value ?? string.Empty;
                int n;
                // Accepts whole millimetres from 0 to 3000. On failure the field keeps the typed
                // text and Settings keeps the last valid offset.
                bool ok = int.TryParse(_offsetText.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out n)
                    && n >= 0 && n <= 3000;
                OffsetError = ok ? null : "Смещение: целое число миллиметров от 0 до 3000.";
                if (ok) Settings.CropOffsetMm = n;
                Notify(nameof(OffsetText));
                // The crop preview is refreshed even when parsing fails, but it still reflects the
                // last valid offset.
                NotifyCrop();
            }
        }
        public string OffsetError { get => _offsetError; private set { _offsetError = value; Notify(nameof(OffsetError)); Notify(nameof(HasOffsetError)); } }
        public bool HasOffsetError => OffsetError != null;

        public bool ShowCropBox
        {
            get => Settings.ShowCropBox;
            set { Settings.ShowCropBox = value; Notify(nameof(ShowCropBox)); }
        }

        /// <summary>Смещение в пикселях макета, ограниченное макетом.</summary>
        public double CropPx => Math.Max(0, Math.Min(CropMaxPx, Settings.CropOffsetMm / CropMmPerPx));
        /// <summary>
        /// Moves each corner outward along its CropOut direction by CropPx. An offset of 300 mm
        /// gives 300 / 25 = 12 px, so corner (60, 30) moves to (48, 18); offsets of 500 mm or more
        /// stop at 20 px.
        /// </summary>
        public PointCollection CropPoints
        {
            get
            {
                double d = CropPx;
                var points = new PointCollection(CropFace.Length);
                for (int i = 0; i < CropFace.Length; i++) points.Add(CropFace[i] + CropOut[i] * d);
                return points;
            }
        }

        public Geometry CropHandles
        {
            get
            {
                // One 5 × 5 square centred on each corner of the moved outline, used as drag
                // handles.
                var g = new GeometryGroup();
                foreach (System.Windows.Point p in CropPoints) g.Children.Add(new RectangleGeometry(new System.Windows.Rect(p.X - 2.5, p.Y - 2.5, 5, 5)));
                return g;
            }
        }

        /// <summary>Смещение, протянутое мышью, округляется до 10 мм.</summary>
        public void DragCrop(double px)
        {
            // Clamps the drag to 0–20 px, converts it to millimetres and rounds to 10 mm. 7.3 px
            // gives 182.5 mm, which becomes 180; dragging therefore reaches at most 500 mm, while
            // typing allows up to 3000.
            double clamped = Math.Max(0, Math.Min(CropMaxPx, px));
            double mm = Math.Round(clamped * CropMmPerPx / 10) * 10;
            // Goes through OffsetText so that validation, saving to Settings and the preview
            // refresh all run as they would for typed input.
            OffsetText = ((int)mm).ToString(CultureInfo.CurrentCulture);
        }

        private void NotifyCrop() { Notify(nameof(CropPoints)); Notify(nameof(CropHandles)); }

        public string Search
        {
            get => _search;
            set
            {
                string text = value ?? string.Empty;
                // An unchanged text is ignored, so the view is not refreshed on every identical
                // update.
                if (text == _search) return;
                _search = text;
                Notify(nameof(Search));
                RowsView.Refresh();
                Counters();
            }
        }

        private bool PassesSearch(ApartmentViewRow row)
        {
            if (row == null) return false;
            // A blank query passes every row. Otherwise a row passes when its value, level name or
            // view name contains the query, ignoring case in the current culture.
            string q = _search.Trim();
            if (q.Length == 0) return true;
            return Has(row.Value, q) || Has(row.LevelName, q) || Has(row.ViewName, q);
        }

        private static bool Has(string text, string q) => text != null && text.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0;

        /// <summary>
        /// Переносит Settings в поля экрана: профиль, загруженный в уже открытом окне, иначе
        /// показывался бы со старыми значениями.
        /// </summary>
        private void RefreshAfterSettings()
        {
            // The backing fields are written directly, bypassing the setters, so nothing is
            // written back into Settings and old parse errors are cleared. The search text and
            // level filter are left as they are.
            _templateChoice.Forget();
            // A blank saved identifier is shown as the default name, matching how the IdParameter
            // setter stores the default as empty.
            _idText = string.IsNullOrWhiteSpace(Settings.IdParameter) ? _defaultId : Settings.IdParameter;
            _scaleText = Settings.Scale.ToString(CultureInfo.CurrentCulture);
            _offsetText = Settings.CropOffsetMm.ToString(CultureInfo.CurrentCulture);
            _scaleError = null; _offsetError = null;

            RebuildTemplateOptions();

            Notify(nameof(IdParameter)); Notify(nameof(NameMask)); NotifyMask();
            Notify(nameof(ViewTemplate)); NotifyTemplate();
            Notify(nameof(ScaleText)); Notify(nameof(ScaleError)); Notify(nameof(HasScaleError));
            Notify(nameof(OffsetText)); Notify(nameof(OffsetError)); Notify(nameof(HasOffsetError));
            Notify(nameof(ShowCropBox));
            NotifyCrop();
        }

        /// <summary>
        /// The bar stores this XML as the profile body.
        /// </summary>
        private string Capture() => Settings.ToXml();

        /// <summary>Профиль мог сменить параметр идентификатора: тогда список собирается заново.</summary>
        private void ApplyProfile(string body)
        {
            // EffectiveId is read before Settings is replaced. A changed identifier triggers a
            // new, non-manual search; otherwise Remask only renames rows by the new mask.
            string before = EffectiveId;
            Settings = ApartmentViewsSettings.FromXml(body);
            RefreshAfterSettings();
            if (!string.Equals(before, EffectiveId, StringComparison.Ordinal)) Find(manual: false); else Remask();
        }

        // ------------------------------------------------- профили

        public ICommand ExportProfileCommand { get; }
        public ICommand ImportProfileCommand { get; }

        private void ExportProfile()
        {
            // Suggests the selected preset's name, or "Виды квартир" when none is selected, as the
            // file name after FileName has sanitised it.
            string name = string.IsNullOrWhiteSpace(Presets.Selected) ? "Виды квартир" : Presets.Selected;
            var dlg = new SaveFileDialog { Title = "Выгрузить профиль видов квартир", Filter = "Профиль видов квартир (*.xml)|*.xml", FileName = FileName(name) + ".xml" };
            if (!Show(dlg)) return;
            // Checked before writing, so a file held open elsewhere gets a plain message instead
            // of a write exception.
            if (IsLocked(dlg.FileName))
            {
                TelretiaDialog.Message(OwnerWindow, "Файл «" + System.IO.Path.GetFileName(dlg.FileName) + "» занят (открыт в другой программе). Закройте его и повторите.", Title);
                return;
            }
            // Writes the current settings rather than the stored preset, so unsaved edits in the
            // window are exported too.
            try { File.WriteAllText(dlg.FileName, Settings.ToXml(), Encoding.UTF8); Say("Профиль выгружен: " + System.IO.Path.GetFileName(dlg.FileName)); Toast("Профиль выгружен"); }
            catch (Exception ex) { TelretiaDialog.Message(OwnerWindow, "Не удалось записать файл: " + RevitErrors.ExplainFile(dlg.FileName, ex), Title); }
        }

        private void ImportProfile()
        {
            var dlg = new OpenFileDialog { Title = "Загрузить профиль видов квартир", Filter = "Профиль видов квартир (*.xml)|*.xml" };
            if (!Show(dlg)) return;
            string body;
            // Read failures are reported and stop the import before any parsing.
            try { body = File.ReadAllText(dlg.FileName, Encoding.UTF8); }
            catch (Exception ex) { TelretiaDialog.Message(OwnerWindow, "Не удалось прочитать файл: " + RevitErrors.ExplainFile(dlg.FileName, ex), Title); return; }

            ApartmentViewsSettings loaded;
            // A body that TryFromXml rejects is reported and nothing is saved.
            if (!ApartmentViewsSettings.TryFromXml(body, out loaded)) { TelretiaDialog.Message(OwnerWindow, "Файл «" + System.IO.Path.GetFileName(dlg.FileName) + "» не похож на профиль видов квартир.", Title); return; }

            // Suggests the file's name as the profile name. A blank or cancelled answer stops the
            // import.
            string target = NameInput.Ask(OwnerWindow,
                "Имя профиля. Профиль с таким же именем будет перезаписан.",
                System.IO.Path.GetFileNameWithoutExtension(dlg.FileName),
                "AlraDex: загрузить профиль");
            if (string.IsNullOrWhiteSpace(target)) return;
            target = target.Trim();

            // Saves the re-serialised settings under the trimmed name, replacing a profile with
            // the same name.
            PresetStore.Save(ToolKey, target, loaded.ToXml());
            System.Windows.Window owner = Presets.OwnerWindow;
            // A new bar is built so its list reads the store again. The owner window is carried
            // over so the bar's dialogs keep their parent.
            Presets = new PresetBarViewModel(ToolKey, Capture, ApplyProfile, true) { OwnerWindow = owner };
            Notify(nameof(Presets));
            // Selecting the imported profile also applies it through ApplyProfile.
            Presets.SelectAndApply(target);
            Say("Профиль загружен: " + target);
        }

        private bool Show(Microsoft.Win32.CommonDialog dialog)
        {
            // Uses the owner window when one is set. Only an explicit true counts as confirmed;
            // false and null both give false.
            bool? result = OwnerWindow != null ? dialog.ShowDialog(OwnerWindow) : dialog.ShowDialog();
            return result == true;
        }

        /// <summary>Имя профиля, пригодное для имени файла.</summary>
        private static string FileName(string name)
        {
            // Replaces every character that is invalid in a file name with '_' and trims the
            // result. "A/B" becomes "A_B", and an empty result becomes "Виды квартир".
            char[] invalid = (name ?? string.Empty).ToCharArray();
            char[] bad = System.IO.Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalid.Length; i++) if (Array.IndexOf(bad, invalid[i]) >= 0) invalid[i] = '_';
            string s = new string(invalid).Trim();
            return s.Length == 0 ? "Виды квартир" : s;
        }

        private static bool IsLocked(string path)
        {
            // A missing file counts as free. An existing file counts as locked when an exclusive
            // read-write open throws an IOException or is denied access.
            if (!File.Exists(path)) return false;
            try { using (File.Open(path, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.None)) return false; }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        public ICollectionView RowsView { get; }

        public string LevelFilter
        {
            // Same pattern as ViewTemplate: values that Offer rejects are ignored, and a manual
            // pick clears the level choice that _levelChoice remembered.
            get => _levelList.Shown(_levelFilter);
            set
            {
                if (!_levelList.Offer(value)) return;
                _levelChoice.Forget();
                _levelFilter = value ?? string.Empty;
                Notify(nameof(LevelFilter));
                // The filter changes which rows are visible, so the view refreshes and the
                // counters and select-all state follow.
                RowsView.Refresh();
                Counters();
            }
        }

        private bool PassesLevel(ApartmentViewRow row)
        {
            // Пустой фильтр = «Все уровни».
            return row != null && (string.IsNullOrEmpty(_levelFilter) || string.Equals(LevelKey(row.Target), _levelFilter, StringComparison.Ordinal));
        }

        /// <summary>
        /// Видимые строки: под фильтром по уровню скрытое — вне всего видимого, иначе «Создать»
        /// молча взялось бы за отфильтрованное, а «Выбрать всё» — за скрытое.
        /// </summary>
        private IEnumerable<ApartmentViewRow> VisibleRows() => RowsView.Cast<ApartmentViewRow>();

        public bool? AllChecked
        {
            get
            {
                // Three-state over the visible rows only: false when none are visible or none are
                // checked, null when some are checked, true when all are.
                List<ApartmentViewRow> visible = VisibleRows().ToList();
                if (visible.Count == 0) return false;
                int count = visible.Count(r => r.IsChecked);
                if (count == 0) return false;
                if (count != visible.Count) return null;
                return true;
            }
            set
            {
                // Null, the mixed state, is ignored. _bulk stops each row from calling Counters,
                // and one Counters call follows the loop.
                if (value == null) return;
                _bulk = true;
                try { foreach (ApartmentViewRow row in VisibleRows()) row.IsChecked = value.Value; }
                finally { _bulk = false; }
                Counters();
            }
        }

        /// <summary>
        /// The checked count covers all rows, including those hidden by the filters.
        /// </summary>
        public string CountText => "Строк (видимых/всего): " + VisibleRows().Count() + "/" + Rows.Count + ", отмечено: " + Rows.Count(r => r.IsChecked);

        public ObservableCollection<string> RoomParameters { get; } = new ObservableCollection<string>();
        public ObservableCollection<Option<string>> TemplateOptions { get; } = new ObservableCollection<Option<string>>();
        public ObservableCollection<string> ScaleOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<Option<string>> LevelOptions { get; } = new ObservableCollection<Option<string>>();

        public bool IsEmpty => Rows.Count == 0;

        /// <summary>Список собран по другому параметру.</summary>
        public bool IsStale => Stale && Rows.Count > 0;

        /// <summary>
        /// Empty before any search. Otherwise it names the identifier the list was built with and
        /// the one now in effect.
        /// </summary>
        public string StaleText => _found == null ? string.Empty
            : "Список собран по параметру «" + _found.IdParameter + "»."
            + " Нажмите «Найти квартиры», чтобы собрать по «" + EffectiveId + "».";

        public string EmptyText
        {
            get
            {
                // Checked in order: no document, then no result or a stale list, then the summary
                // of the last search.
                if (_doc == null) return "Откройте модель: квартиры берутся из неё.";
                if (_found == null || Stale) return "Нажмите «Найти квартиры»: квартиры соберутся по параметру «" + EffectiveId + "».";
                return FindSummary();
            }
        }

        private void Counters()
        {
            // Raises every property that depends on rows, checks or filters. It also makes WPF
            // re-check the commands' CanExecute, so Create enables once rows exist.
            Notify(nameof(AllChecked));
            Notify(nameof(CountText));
            Notify(nameof(IsEmpty));
            Notify(nameof(EmptyText));
            Notify(nameof(IsStale));
            Notify(nameof(StaleText));
            Notify(nameof(Preview));
            Notify(nameof(HasPreview));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// True while AllChecked sets many rows at once, so RowChecked skips per-row Counters
        /// calls.
        /// </summary>
        private bool _bulk;

        /// <summary>
        /// Handler for each row's CheckedChanged. It is attached in NewRow and detached in
        /// BuildRows when the row leaves the list.
        /// </summary>
        private void RowChecked(object sender, EventArgs e) { if (!_bulk) Counters(); }

        /// <summary>Перестроить строки поверх найденного, сверяя по ключу, чтобы отметки сохранялись.</summary>
        private string BuildRows(ICollection<string> checkedKeys)
        {
            // Without a search result, the target list is empty and every row is removed.
            var targets = _found != null ? _found.Targets : new List<ApartmentViewTarget>();

            // While DeliveryGuard.Active, checked rows whose keys are not among the new targets
            // are stored with their room numbers. Otherwise the stored rows are cleared. The set
            // named gone holds the keys still present.
            if (DeliveryGuard.Active)
            {
                var gone = new HashSet<string>(targets.Select(t => t.Key), StringComparer.Ordinal);
                foreach (ApartmentViewRow row in Rows)
                    if (row.IsChecked && !gone.Contains(row.Key)) _checkedGone.Keep(row.Key, new GoneRow<ApartmentViewRow>(null, false, row.Target.RoomNumbers));
            }
            else _checkedGone.Clear();

            // Merges by key: existing rows are updated in place, keeping their check state. A new
            // row starts checked when its key is in checkedKeys or TakeChecked finds it among the
            // stored rows.
            List<ApartmentViewRow> merged = RowSync.Merge(Rows, targets, r => r.Key, t => t.Key,
                t => NewRow(t, (checkedKeys != null && checkedKeys.Contains(t.Key)) || TakeChecked(t)),
                (row, t) => row.Update(t));
            var keep = new HashSet<ApartmentViewRow>(merged);
            // Rows that drop out lose the handler, so they can no longer trigger Counters.
            foreach (ApartmentViewRow row in Rows) if (!keep.Contains(row)) row.CheckedChanged -= RowChecked;

            string levelWas = _levelFilter;
            RowSync.Apply(Rows, merged);
            string note = RebuildLevels();
            // RebuildLevels may reset the level filter. Only then does the filter's outcome change
            // for unchanged rows, so the view is refreshed explicitly.
            if (!string.Equals(levelWas, _levelFilter, StringComparison.Ordinal)) RowsView.Refresh();
            Counters();
            return note;
        }

        private ApartmentViewRow NewRow(ApartmentViewTarget target, bool isChecked)
        {
            // The check state is set before the handler is attached, so creating a row does not
            // call Counters.
            var row = new ApartmentViewRow(target) { IsChecked = isChecked };
            row.CheckedChanged += RowChecked;
            return row;
        }

        private bool TakeChecked(ApartmentViewTarget target) =>
            target != null && GoneRows.TakeSame(_checkedGone, target.Key, new HashSet<long>(target.RoomNumbers)) != null;

        /// <summary>
        /// Rows with no target or no level id share the key "-". Every other key is the level id's
        /// text.
        /// </summary>
        private static string LevelKey(ApartmentViewTarget target) => target == null || target.LevelId == null ? "-" : ElementIds.Text(target.LevelId);

        private string RebuildLevels()
        {
            // The display name of the current filter is captured before the options change, so the
            // note can name a level that has just disappeared.
            string current = _levelFilter;
            string was = LevelOptions.Where(o => o.Value == current).Select(o => o.Display).FirstOrDefault();
            var options = new List<Option<string>> { new Option<string>(string.Empty, "Все уровни") };
            // One option per distinct level key among rows that have a level name. Options are
            // ordered by the elevation of each group's first target and labelled with its level
            // name; "Все уровни" comes first with an empty value.
            options.AddRange(Rows.Select(r => r.Target).Where(t => !string.IsNullOrEmpty(t.LevelName))
                .GroupBy(t => LevelKey(t), StringComparer.Ordinal).OrderBy(g => g.First().LevelElevation)
                .Select(g => new Option<string>(g.Key, g.First().LevelName)));
            using (_levelList.Rebuild(_levelFilter))
                RowSync.Apply(LevelOptions, RowSync.Merge(LevelOptions, options, o => o.Value + "\n" + o.Display, o => o.Value + "\n" + o.Display, o => o, null));
            string note = null;
            // Passes whether a level was selected, the selected key, and the keys now available;
            // the outcome comes back with the key in chosen.
            switch (_levelChoice.Next(current.Length > 0, current, LevelOptions.Where(o => o.Value.Length > 0).Select(o => o.Value), out string chosen))
            {
                // Kept or Returned keeps the filter on the chosen key. Returned also builds a note
                // naming the level.
                case ChoiceStep.Kept: _levelFilter = chosen; break;
                case ChoiceStep.Returned:
                    _levelFilter = chosen; note = ReturnNotes.Level(LevelOptions.Where(o => o.Value == chosen).Select(o => o.Display).FirstOrDefault() ?? chosen); break;
                // Replaced clears the filter and notes that the level is gone. Any other step also
                // clears it, without a note.
                case ChoiceStep.Replaced: _levelFilter = string.Empty; note = "Уровня «" + (was ?? current) + "» в списке больше нет: показаны все уровни"; break;
                default: _levelFilter = string.Empty; break;
            }
            Notify(nameof(LevelFilter));
            return note;
        }

        // ------------------------------------------------- поиск и отметки

        private HashSet<string> CheckedKeys() => new HashSet<string>(Rows.Where(r => r.IsChecked).Select(r => r.Key), StringComparer.Ordinal);

        // ------------------------------------------------- поиск

        public ICommand FindCommand { get; }

        private void Find(bool manual)
        {
            // Returns without a document. A manual search refreshes parameters and templates first
            // and collects any template note.
            if (_doc == null) return;
            List<string> notes = new List<string>();
            if (manual)
            {
                string listNote = RefreshModelLists();
                if (listNote != null) notes.Add(listNote);
            }
            // Marks from the previous Create no longer apply to a new search, so they are dropped
            // before it runs.
            _runMarks.Clear();
            // Checked keys are taken before the search so that BuildRows can restore them on the
            // new rows.
            HashSet<string> keep = CheckedKeys();
            try
            {
                RoomBook book = ApartmentViewService.NewBook();
                // KeepBook stores the book together with the design option active now, which
                // OptionsChanged and RevitChanged later compare against.
                _found = ApartmentViewService.Find(_doc, EffectiveId, Settings.NameMask, book); KeepBook(book);
            }
            catch (Exception ex)
            {
                // A failed search leaves no result and no book, empties the rows, and reports the
                // error in a dialog.
                _found = null; KeepBook(null);
                BuildRows(null);
                TelretiaDialog.Message(OwnerWindow, "Квартиры не найдены: " + RevitErrors.Explain(ex), Title);
                return;
            }
            string levelNote = BuildRows(keep);
            if (levelNote != null) notes.Add(levelNote);

            if (manual)
            {
                // Runs only for a manual search, so an automatic search at startup or after a
                // profile change does not call it.
                ModelWatch.Reloaded(OwnerWindow);
                // The summary goes first without its final period, because the notes are joined
                // with ". " and one period is added at the end.
                notes.Insert(0, FindSummary().TrimEnd('.'));
                Say(string.Join(". ", notes.Where(n => !string.IsNullOrEmpty(n))) + ".");
                if (_found.Targets.Count > 0) Toast("Найдено квартир: " + ApartmentCount());
            }
        }

        private int ApartmentCount() => _found == null
            ? 0
            : _found.Targets.Select(t => t.Value).Distinct(StringComparer.Ordinal).Count();

        /// <summary>
        /// Checked in order: no rooms, no room with the parameter, no filled value, and then the
        /// counts. Three apartments over five level rows read "Найдено квартир: 3, строк по
        /// уровням: 5."
        /// </summary>
        private string FindSummary() => _found == null ? string.Empty
            : _found.RoomCount == 0 ? "В проекте нет помещений."
            : _found.WithParameter == 0 ? "У помещений нет параметра «" + _found.IdParameter + "». Выберите параметр идентификатора квартиры."
            : _found.Targets.Count == 0 ? "Параметр «" + _found.IdParameter + "» у помещений не заполнен: квартир нет."
            : "Найдено квартир: " + ApartmentCount()
                + (_found.Targets.Count != ApartmentCount() ? ", строк по уровням: " + _found.Targets.Count : string.Empty) + ".";

        /// <summary>Пересчитывает имена видов по маске без нового поиска.</summary>
        private void Remask()
        {
            // Does nothing without a result or with an invalid mask. Otherwise it renames the
            // found targets and refreshes every row without searching again.
            if (_found == null || HasMaskError) return;
            ApartmentViewService.ApplyMask(_found, Settings.NameMask);
            foreach (ApartmentViewRow row in Rows) row.Refresh();
            Counters();
        }

        // ------------------------------------------------- создание

        public ICommand CreateCommand { get; }

        private void Create()
        {
            // Checks run in a fixed order and each one stops the run: mask, template, offset, then
            // scale. The scale is checked only when the template does not control it.
            if (_doc == null) return;

            if (HasMaskError)
            { TelretiaDialog.Message(OwnerWindow, MaskError, Title); return; }

            if (HasTemplateError) { TelretiaDialog.Message(OwnerWindow, TemplateError, Title); return; }

            if (HasOffsetError) { TelretiaDialog.Message(OwnerWindow, OffsetError, Title); return; }
            if (HasScaleError && !ScaleByTemplate) { TelretiaDialog.Message(OwnerWindow, ScaleError, Title); return; }

            // A list built with another identifier would create views for the wrong grouping, so
            // the user must search again first.
            if (Stale) { TelretiaDialog.Message(OwnerWindow, "Параметр идентификатора изменён. Нажмите «Найти квартиры», проверьте список и повторите.", Title); return; }

            HashSet<string> checkedKeys = CheckedKeys();
            List<string> keyList = checkedKeys.ToList();
            // With nothing checked, all visible rows are used, and only after confirmation. Hidden
            // rows are never included here.
            if (keyList.Count == 0)
            {
                // Ничего не отмечено — берутся все видимые строки, с подтверждением.
                keyList = VisibleRows().Select(r => r.Key).ToList();
                if (keyList.Count == 0) { Say("Список пуст: нажмите «Найти квартиры»."); return; }
                if (!TelretiaDialog.Confirm(OwnerWindow, "Ничего не отмечено. Создать или обновить виды всех видимых строк: " + keyList.Count + "?", Title)) return;
            }

            // A fresh search runs instead of reusing _found, so the views follow the model as it
            // is now. Its book replaces the stored one only if Apply returns.
            ApartmentViewsFound found;
            RoomBook book = ApartmentViewService.NewBook();
            try { found = ApartmentViewService.Find(_doc, EffectiveId, Settings.NameMask, book); }
            catch (Exception ex) { TelretiaDialog.Message(OwnerWindow, "Квартиры не найдены: " + RevitErrors.Explain(ex), Title); return; }

            // The chosen keys are matched against the fresh targets. If four keys were chosen and
            // one apartment's rooms were deleted, three targets remain and gone is 1.
            var keys = new HashSet<string>(keyList, StringComparer.Ordinal);
            var targets = found.Targets.Where(t => keys.Contains(t.Key)).ToList();
            int gone = keyList.Count - targets.Count;

            // The template is resolved by name at this point. Its id, name and whether it controls
            // scale go into the run along with the scale, offset and crop-box flag from Settings.
            View template = SelectedTemplate();
            var run = new ApartmentViewsRun
            {
                IdParameter = found.IdParameter,
                TemplateId = template != null ? template.Id : null,
                TemplateName = template != null ? template.Name : null,
                Scale = Settings.Scale,
                ScaleByTemplate = ApartmentViewService.TemplateControlsScale(template),
                OffsetMm = Settings.CropOffsetMm,
                ShowCropBox = Settings.ShowCropBox
            };

            ApartmentViewsReport report;
            // Records the number of targets. A clean run reports Ok with the created and updated
            // total; a rollback or any failure reports Partial; an exception reports Fail and
            // stops before the rows are rebuilt.
            using (var act = Telemetry.Act("Apartments", "apartments.views", targets.Count))
            {
                try { report = ApartmentViewService.Apply(_doc, targets, run); }
                catch (Exception ex)
                {
                    act.Fail(ex);
                    TelretiaDialog.Message(OwnerWindow, "Виды не созданы: " + RevitErrors.Explain(ex), Title);
                    return;
                }
                int done = report.Created + report.Updated;
                if (report.RolledBack == null && report.Failures.Count == 0) act.Ok(done);
                else act.Partial(done);
            }

            // The fresh result and book are adopted, and the views are read again so the rows show
            // the views the run made. Settings are saved whenever Apply returns, including after a
            // rollback.
            _found = found; KeepBook(book);
            ApartmentViewService.Reread(_doc, _found, Settings.NameMask);
            Settings.Save();

            // Rows are rebuilt keeping the checks from before the run. KeepRunMarks then records
            // the created and updated states and resets undo tracking.
            string levelNote = BuildRows(checkedKeys);
            KeepRunMarks();

            // After a rollback only the rollback message is shown, and the summary is skipped.
            if (report.RolledBack != null)
            {
                TelretiaDialog.Message(OwnerWindow, report.RolledBack, Title);
                Say("Модель не изменена.");
                return;
            }

            string summary = "Создано видов: " + report.Created + ", обновлено: " + report.Updated;
            var notes = new List<string>();
            if (report.Skipped > 0) notes.Add("Пропущено строк с ошибками: " + report.Skipped + ". Причины видны в списке.");
            if (gone > 0) notes.Add("Строк больше нет в модели: " + gone + ". Помещения удалены или сменили значение параметра.");
            // Lists at most 15 failures and then the number left: 20 failures give 15 bullets and
            // "и ещё 5".
            if (report.Failures.Count > 0)
            {
                notes.Add("Не вышло: " + report.Failures.Count);
                notes.AddRange(report.Failures.Take(15).Select(f => "• " + f));
                if (report.Failures.Count > 15) notes.Add("и ещё " + (report.Failures.Count - 15));
            }
            if (report.Notes > 0) notes.Add("Замечания по видам показаны в строках списка: " + report.Notes + ".");

            // A dialog opens only for skipped rows, vanished rows or failures. A count of notes
            // alone reaches only the status line and the toast.
            if (report.Skipped > 0 || gone > 0 || report.Failures.Count > 0)
                TelretiaDialog.Message(OwnerWindow, summary + "." + System.Environment.NewLine + System.Environment.NewLine + string.Join(System.Environment.NewLine, notes), Title);

            Say(summary + "." + (levelNote != null ? " " + levelNote + "." : string.Empty));
            Toast(summary);
        }

        // ------------------------------------------------- переход

        public ICommand OpenViewCommand { get; }
        public ICommand ShowApartmentCommand { get; }
        public ICommand CopyIdsCommand { get; }

        private void OpenView(ApartmentViewRow row)
        {
            // A row whose view is missing or no longer valid gets a hint instead of an attempt to
            // open it.
            if (row == null || _uidoc == null) return;
            ViewPlan view = row.Target.View;
            if (view == null || !view.IsValidObject) { Say("У этой строки вида ещё нет: создайте его кнопкой внизу."); return; }
            if (ElementViewService.Activate(_uidoc, view)) Say("Открыт вид «" + view.Name + "».");
            else TelretiaDialog.Message(OwnerWindow, "Не удалось открыть вид «" + view.Name + "». Откройте его в диспетчере проекта.", Title);
        }

        /// <summary>Показать и выделить помещения квартиры на уровне строки.</summary>
        private void ShowApartment(ApartmentViewRow row)
        {
            // Only valid room elements are shown. When none remain, the user gets a message and
            // the selection is left unchanged.
            if (row == null || _uidoc == null) return;
            List<ElementId> ids = row.Target.Rooms.Where(r => r.IsValidObject).Select(r => r.Id).ToList();
            if (ids.Count == 0) { Say("У квартиры на этом уровне нет помещений с площадью."); return; }
            try
            {
                // ShowElements runs while the DialogSuppression guard is active. Selection happens
                // after the guard is disposed.
                using (var guard = new DialogSuppression(_uidoc.Application, (Action<string>)null))
                {
                    guard.Start();
                    _uidoc.ShowElements(ids);
                }
                _uidoc.Selection.SetElementIds(ids);
                Toast("Выделено помещений: " + ids.Count);
            }
            catch (Exception ex) { TelretiaDialog.Message(OwnerWindow, "Не удалось показать квартиру: " + RevitErrors.Explain(ex), Title); }
        }

        private void CopyIds(ApartmentViewRow row)
        {
            // RoomIds formats the row's room ids as text. An empty result is reported and the
            // clipboard is left untouched.
            if (row == null) return;
            string text = ApartmentViewService.RoomIds(row.Target);
            if (text.Length == 0) { Say("Копировать нечего."); return; }
            try { System.Windows.Clipboard.SetText(text); }
            catch (Exception ex)
            {
                TelretiaDialog.Message(OwnerWindow, "Буфер обмена занят другой программой, попробуйте ещё раз." + System.Environment.NewLine + System.Environment.NewLine + RevitErrors.Explain(ex), Title);
                return;
            }
            // Counts the ';'-separated parts of the copied text, so "1;2;3" reports 3.
            Toast("Скопировано Id помещений: " + text.Split(';').Length);
        }

        // ------------------------------------------------- сообщения и запись

        public string StatusText { get => _statusText; private set { _statusText = value; Notify(nameof(StatusText)); } }
        public bool StatusVisible { get => _statusVisible; private set { _statusVisible = value; Notify(nameof(StatusVisible)); } }
        public string ToastMessage { get => _toastMessage; private set { _toastMessage = value; Notify(nameof(ToastMessage)); } }
        public bool ToastVisible { get => _toastVisible; private set { _toastVisible = value; Notify(nameof(ToastVisible)); } }

        private void Say(string text)
        {
            // An empty or null text hides the status line. Otherwise the line shows and the
            // 4-second hide timer starts again.
            StatusText = text ?? string.Empty;
            StatusVisible = !string.IsNullOrEmpty(text);
            _statusTimer.Stop();
            if (StatusVisible) _statusTimer.Start();
        }

        private void Toast(string text)
        {
            // Each toast starts its own 2-second timer, which hides the toast when it fires.
            ToastMessage = text;
            ToastVisible = true;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (s, e) => { (s as DispatcherTimer)?.Stop(); ToastVisible = false; };
            timer.Start();
        }

        private readonly DispatcherTimer _statusTimer;
        private readonly DispatcherTimer _maskTimer;
        private bool _statusVisible;
        private bool _toastVisible;

        /// <summary>Настройки записываются при закрытии окна.</summary>
        public void OnWindowClosed()
        {
            // Stopping the timers keeps a pending rename or hide from firing after the window
            // closes. The settings are then saved.
            _statusTimer.Stop();
            _maskTimer.Stop();
            Settings.Save();
        }

        private readonly Autodesk.Revit.UI.UIDocument _uidoc;
        private readonly Document _doc;
        private readonly string _defaultId;

        /// <summary>
        /// The book records the rooms of the last search. WatchRows updates it in place instead of
        /// searching again.
        /// </summary>
        private RoomBook _book;
        private ApartmentViewsFound _found;
        /// <summary>
        /// The design option that was active when _book was stored.
        /// </summary>
        private ElementId _bookOption;

        public WatchMode WatchMode => WatchMode.Immediately;
        public bool WatchOwnEdits => false;

        private void KeepBook(RoomBook book)
        {
            // Without a book the stored option is cleared too, so the two are always stored
            // together.
            _book = book;
            _bookOption = book != null ? ApartmentScope.ActiveOptionId(_doc) : null;
        }

        private static bool SameOption(ElementId first, ElementId second)
        {
            // Two nulls count as the same option, and one null against a value counts as
            // different. Otherwise the id numbers are compared.
            if (first == null || second == null) return first == null && second == null;
            return ElementIds.Number(first) == ElementIds.Number(second);
        }

        /// <summary>Удалённые элементы, которые записаны в книге помещений.</summary>
        private List<long> BookDeleted(ModelChange change)
        {
            // Returns the deleted id numbers that the book knows. The list is empty without a
            // book, or for a whole-model change, which repeats the search anyway.
            var hit = new List<long>();
            if (_book == null || change.Whole) return hit;
            foreach (ElementId id in change.Deleted)
            {
                long number = ElementIds.Number(id);
                if (_book.Contains(number)) hit.Add(number);
            }
            return hit;
        }

        private bool OptionsChanged(ModelChange change)
        {
            // Requires a book. True when the change touches OptionCategory, or when the active
            // design option differs from the one stored with the book.
            return _book != null && (change != null && change.Touches(OptionCategory) || !SameOption(ApartmentScope.ActiveOptionId(_doc), _bookOption));
        }

        /// <summary>
        /// Any touched plan view counts, and so does the deletion of any view the result knows
        /// about.
        /// </summary>
        private bool ViewsTouched(ModelChange change) => change.Touches(typeof(ViewPlan)) || _found != null && change.DeletedAny(ApartmentViewService.KnownViews(_found));

        public bool Matters(ModelChange change)
        {
            // With no document, no change or a whole-model change, the answer is always yes.
            if (_doc == null || change == null || change.Whole) return true;
            if (ListsMatter(change)) return true;       // параметры и шаблоны живут и до «Найти квартиры»
            // Before any search, only the parameter and template lists can matter.
            if (_found == null) return false;

            // After a search the change matters when the book is missing, the option changed,
            // views were touched, rooms or levels changed, or a booked element was deleted.
            return _book == null || OptionsChanged(change) || ViewsTouched(change)
                || change.ChangedOf(BuiltInCategory.OST_Rooms, BuiltInCategory.OST_Levels).Count > 0
                || BookDeleted(change).Count > 0;
        }

        // ------------------------------------------------- смена варианта

        public void RevitChanged(RevitChange change)
        {
            // Acts only when a search result and book exist and the active design option differs
            // from the one stored with the book.
            if (_doc == null || change == null || _found == null || _book == null) return;
            if (SameOption(ApartmentScope.ActiveOptionId(_doc), _bookOption)) return;

            var notes = new List<string>();
            // Checked rows and keys are taken before Refind replaces the rows, so CheckedNotes can
            // report what vanished or came back.
            var checkedBefore = CheckedNames();
            var keysBefore = RowKeys();
            Refind(notes);
            notes.Insert(0, "Сменился вариант конструкций: список перечитан");
            CheckedNotes(checkedBefore, keysBefore, notes);
            // Refind copied states from the old targets, so the run marks are applied again to
            // match the current undo state.
            ApplyRunMarks();
            Say(string.Join(". ", notes));
        }

        // ------------------------------------------------- правка модели

        public void ModelChanged(ModelChange change)
        {
            if (_doc == null || change == null) return;

            // Deleted views are recorded from the rows before WatchRows runs, because the rebuild
            // can change each row's view.
            var deleted = new List<string>();
            var deletedIds = new HashSet<long>();
            foreach (ApartmentViewRow row in Rows)
                if (row.ViewId != null && change.IsDeleted(row.ViewId) && !string.IsNullOrEmpty(row.ViewNameShown))
                {
                    // Stored by id number so BackViews can report the name if a row points at the
                    // same id again.
                    _viewsGone.Keep(ElementIds.Number(row.ViewId), row.ViewNameShown);
                    deletedIds.Add(ElementIds.Number(row.ViewId));
                    if (!deleted.Contains(row.ViewNameShown, StringComparer.CurrentCulture)) deleted.Add(row.ViewNameShown);
                }

            var notes = new List<string>();
            WatchLists(change, notes);
            if (_found != null) WatchRows(change, notes);
            // Undo tracking runs after the rows have been rebuilt, so ApplyRunMarks sets states on
            // the current targets.
            FollowRunUndo(change);

            // One deleted view is named; several give a count. The count is of distinct ids, while
            // names are kept once each.
            if (deletedIds.Count == 1 && deleted.Count == 1)
                notes.Add("Вид «" + deleted[0] + "» удалён в модели: «Создать или обновить виды» создаст его заново");
            else if (deletedIds.Count > 0)
                notes.Add("Видов удалено в модели: " + deletedIds.Count.ToString(CultureInfo.CurrentCulture) + ". «Создать или обновить виды» создаст их заново");

            // Runs after this change's deletions were recorded, so a view deleted and restored by
            // undo can be reported as back.
            string back = BackViews();
            if (back != null) notes.Add(back);

            if (notes.Count > 0) Say(string.Join(". ", notes));
        }

        /// <summary>Имена видов, удалённых раньше и снова появившихся в строках.</summary>
        private string BackViews()
        {
            // Takes each reappearing id out of _viewsGone, so a returned view is reported only
            // once.
            if (_viewsGone.Count == 0) return null;

            var names = new List<string>();
            foreach (ApartmentViewRow row in Rows)
            {
                if (row.ViewId == null || !_viewsGone.TryTake(ElementIds.Number(row.ViewId), out string name)) continue;
                if (!names.Contains(name, StringComparer.CurrentCulture)) names.Add(name);
            }
            return ReturnNotes.Views(names);
        }

        private bool ListsMatter(ModelChange change)
        {
            // Parameters and plan views feed the room parameter list and the template list; a
            // deleted listed template counts as well.
            return change.Whole
                || change.Touches(typeof(ParameterElement), typeof(ViewPlan))
                || change.DeletedAny(_templateIds);
        }

        private void WatchLists(ModelChange change, List<string> notes)
        {
            // Room parameter names are read again only for a whole change or a parameter change.
            if (change.Whole || change.Touches(typeof(ParameterElement)))
            {
                NameList.Add(RoomParameters, ApartmentViewService.RoomParameterNames(_doc).ToList());
                NotifyMask();
            }
            // Templates are plan views, so any touched plan view or a deleted listed template
            // rereads them.
            if (change.Whole || change.Touches(typeof(ViewPlan)) || change.DeletedAny(_templateIds))
            {
                string note = ReadTemplates(ApartmentViewService.PlanTemplates(_doc));
                if (note != null) notes.Add(note);
            }
        }

        /// <summary>
        /// Правка помещений, уровней или видов: книга помещений обновляется, затронутые квартиры
        /// пересобираются, отметки строк сохраняются по ключу.
        /// </summary>
        private void WatchRows(ModelChange change, List<string> notes)
        {
            // Checked rows and keys are captured before the rebuild so CheckedNotes can compare
            // against them.
            var checkedBefore = CheckedNames();
            var keysBefore = RowKeys();

            // A whole change, a missing book or an option change makes patching unsafe, so the
            // search is repeated. The option note is added only when a book existed and the change
            // was not whole.
            if (change.Whole || _book == null || OptionsChanged(change))
            {
                if (!change.Whole && _book != null) notes.Add("Сменился вариант конструкций: список перечитан");
                Refind(notes);
                CheckedNotes(checkedBefore, keysBefore, notes);
                return;
            }

            List<ElementId> roomsChanged = change.ChangedOf(BuiltInCategory.OST_Rooms);
            List<ElementId> levelsChanged = change.ChangedOf(BuiltInCategory.OST_Levels);
            List<long> deleted = BookDeleted(change);
            bool viewsTouched = ViewsTouched(change);

            // Nothing relevant changed, so the rows and notes are left untouched.
            if (roomsChanged.Count + levelsChanged.Count + deleted.Count == 0 && !viewsTouched) return;

            // Collects the keys of the apartments affected by the removals, updates and level
            // edits below.
            HashSet<string> touched = _book.NewGroupSet();
            // Restricts the entries read below to elements in the current design option.
            Func<Element, bool> scope = ApartmentScope.CurrentOption(_doc);

            foreach (long id in deleted) _book.Remove(id, touched);
            foreach (ElementId id in roomsChanged)
                _book.Put(ElementIds.Number(id), ApartmentViewService.Entry(_doc, id, _found.IdParameter, scope), touched);
            // A changed level marks every apartment that the book has on that level.
            if (levelsChanged.Count > 0)
                touched.UnionWith(_book.GroupsOnLevels(new HashSet<long>(levelsChanged.Select(id => ElementIds.Number(id)))));

            if (touched.Count > 0) RebuildTargets(touched);
            // Counts come from the book, so FindSummary stays correct without a new search.
            _found.RoomCount = _book.Count;
            _found.WithParameter = _book.WithParameter;

            // Touched views are read again, and renamed too when the mask is valid. Without view
            // changes, only touched apartments trigger a mask rename.
            if (viewsTouched) ApartmentViewService.RereadViews(_doc, _found, Settings.NameMask, !HasMaskError);
            else if (touched.Count > 0 && !HasMaskError) ApartmentViewService.ApplyMask(_found, Settings.NameMask);

            // Row checks stay with their rows through Update, so no extra keys are passed.
            string rows = BuildRows(null);
            if (rows != null) notes.Add(rows);
            CheckedNotes(checkedBefore, keysBefore, notes);
        }

        /// <summary>
        /// Maps each checked key to "value, level" for the notes. Duplicate keys keep the first
        /// row.
        /// </summary>
        private Dictionary<string, string> CheckedNames() =>
            Rows.Where(r => r.IsChecked).GroupBy(r => r.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => RowName(g.First()), StringComparer.Ordinal);

        /// <summary>Пересобирает строки затронутых квартир, перенося состояние и вид со старых.</summary>
        private void RebuildTargets(HashSet<string> touched)
        {
            // Old targets are indexed by key so a rebuilt target can take over its predecessor's
            // state and view.
            Dictionary<string, ApartmentViewTarget> before = _found.Targets.GroupBy(t => t.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            List<ApartmentViewTarget> targets = _found.Targets.Where(t => !touched.Contains(t.Key)).ToList();

            foreach (string key in touched)
            {
                IList<long> rooms = _book.Rooms(key);
                // A key whose rooms are all gone is dropped, so that apartment's row disappears.
                if (rooms.Count == 0) continue;
                RoomBook.Entry entry = _book.Of(rooms[0]);
                // The level comes from the entry of the group's first room; the rooms are looked
                // up in the document.
                ApartmentViewTarget target = ApartmentViewService.Rebuild(_doc, entry.Key, ElementIds.From(entry.Level), ApartmentRooms.Rooms(_doc, rooms), _found.NoPlanType);
                if (target == null) continue;
                ApartmentViewTarget old;
                if (before.TryGetValue(target.Key, out old))
                {
                    // State, view name, view, adopt flag and mask messages are carried over, so
                    // the row keeps its link to the existing view.
                    target.State = old.State;
                    target.ViewName = old.ViewName;
                    target.View = old.View;
                    target.Adopt = old.Adopt;
                    target.MaskErrors.AddRange(old.MaskErrors);
                    target.MaskNotes.AddRange(old.MaskNotes);
                }
                targets.Add(target);
            }

            _found.Targets.Clear();
            _found.Targets.AddRange(targets);
            // Targets are sorted again because rebuilt ones were appended at the end.
            ApartmentViewService.Sort(_found);
        }

        /// <summary>Новый поиск по тому же параметру; состояние строк переносится по ключу.</summary>
        private void Refind(List<string> notes)
        {
            // Searches with the identifier of the current result, not the field, so an identifier
            // typed but not searched does not take effect here.
            RoomBook fresh = ApartmentViewService.NewBook();
            ApartmentViewsFound found;
            Dictionary<string, ViewState> walked;
            string rows;

            // On failure the note explains it and the old result and book stay in place.
            try { found = ApartmentViewService.Find(_doc, _found.IdParameter, Settings.NameMask, fresh); }
            catch (Exception ex) { notes.Add("Список квартир не обновился: " + RevitErrors.Explain(ex)); return; }

            // The first old state per key is kept, and is copied only to new targets still in the
            // default state.
            walked = _found.Targets.GroupBy(t => t.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().State, StringComparer.Ordinal);
            foreach (ApartmentViewTarget target in found.Targets)
            {
                ViewState state;
                if (target.State == default(ViewState) && walked.TryGetValue(target.Key, out state)) target.State = state;
            }

            _found = found; KeepBook(fresh);
            rows = BuildRows(null);
            if (rows != null) notes.Add(rows);
        }

        /// <summary>Замечания об отмеченных строках, пропавших или появившихся после пересборки.</summary>
        private void CheckedNotes(Dictionary<string, string> checkedBefore, ICollection<string> keysBefore, List<string> notes)
        {
            // Checked keys missing after the rebuild are reported, by name for one row and by
            // count for several.
            var present = new HashSet<string>(Rows.Select(r => r.Key), StringComparer.Ordinal);
            List<string> gone = checkedBefore.Where(p => !present.Contains(p.Key)).Select(p => p.Value).ToList();
            if (gone.Count > 0)
                notes.Add(gone.Count == 1
                    ? "Отмеченной строки «" + gone[0] + "» больше нет: помещения удалены или сменили значение параметра"
                    : "Отмеченных строк больше нет: " + gone.Count + ". Помещения удалены или сменили значение параметра");

            // Checked rows whose keys were not present before the rebuild are reported as
            // returned.
            string extra = ReturnNotes.CheckedRows(Rows.Where(r => r.IsChecked && !keysBefore.Contains(r.Key)).Select(RowName).ToList());
            if (extra != null) notes.Add(extra);
        }

        private static string RowName(ApartmentViewRow row) => row.Value + ", " + row.LevelName;

        private HashSet<string> RowKeys() => new HashSet<string>(Rows.Select(r => r.Key), StringComparer.Ordinal);

        /// <summary>Следит за отменой и возвратом транзакций прогона, чтобы отметки «создан/обновлён» не врали.</summary>
        private void FollowRunUndo(ModelChange change)
        {
            // Nothing to track without marks from a run.
            if (_runMarks.Count == 0) return;
            // An unknown depth hides the marks until the next Create resets tracking. A known step
            // of zero changes nothing.
            int quote = change.UndoDepth(RunTransactions, out bool known);
            if (!known) { _runUndoKnown = false; }
            else
            {
                if (quote == 0) return;
                // The step is added and the depth never drops below zero. A step of +1 then -1
                // returns to 0 and shows the marks again.
                _runUndoDepth = Math.Max(0, _runUndoDepth + quote);
            }

            ApplyRunMarks();
        }

        private void ApplyRunMarks()
        {
            // Without a result or marks, the target states are left as they are.
            if (_found == null || _runMarks.Count == 0) return;

            // Marks show only while the depth is known and zero; otherwise those targets fall back
            // to the default state.
            bool open = _runUndoKnown && _runUndoDepth == 0;
            foreach (ApartmentViewTarget target in _found.Targets)
            {
                ViewState state;
                if (_runMarks.TryGetValue(target.Key, out state)) target.State = open ? state : default(ViewState);
            }
            // Rows read their states from the targets, so each row is refreshed after the states
            // change.
            foreach (ApartmentViewRow row in Rows) row.Refresh();
        }

        private void KeepRunMarks()
        {
            // Records only the Created and Updated states of the run, keyed by target key; the
            // first target wins for a repeated key.
            _runMarks = _found == null ? new Dictionary<string, ViewState>(StringComparer.Ordinal) : _found.Targets
                .Where(t => t.State == ViewState.Created || t.State == ViewState.Updated)
                .GroupBy(t => t.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().State, StringComparer.Ordinal);
            // A new run starts undo tracking from zero with a known depth.
            _runUndoDepth = 0;
            _runUndoKnown = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify([CallerMemberName] string name = null)
        {
            // Raised for whatever property name the caller passes, or for the calling member's
            // name when none is given.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Template data read once in SetTemplates: the id number, the name, and whether the
        /// template controls scale.
        /// </summary>
        private sealed class TemplateInfo { public long Id; public string Name; public bool ControlsScale; }
    }
}
