/*
 * Drives a window that turns Revit element Ids into elements. It fills the Got list from the
 * current selection or from picks in the host model or in links. It fills the Results list from
 * pasted Ids resolved through an ElementLocator. Find then applies the chosen select, isolate and
 * crop options to what was found and reports any partial failures in a short status line. Option
 * values live in a FindByIdSettings object that is loaded once in the constructor and saved on
 * each change. After model edits, ModelChanged rechecks only the rows whose file was touched, and
 * because summaries and flags are computed on read, each list change is followed by Refresh so
 * bindings update.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.FindById.Models;
using App.Navigation;
using App.Returns;

namespace AlraDex.FindById.ViewModels
{
    /// <summary>
    /// Модель окна поиска элементов по Id.
    /// </summary>
    public class FindByIdViewModel : INotifyPropertyChanged, IWatchesModel
    {
        /// <summary>
        /// Caption of every dialog shown through TelretiaDialogMessage.
        /// </summary>
        public const string DialogTitle = "AlraDex: ID элементов";

        private readonly UIDocument _uidoc;
        private readonly FindByIdSettings _settings;

        /// <summary>
        /// Settings load before anything reads them. The margin text is seeded in invariant culture
        /// so that a decimal point round-trips through the parser in MarginText.
        /// </summary>
        public FindByIdViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _settings = FindByIdSettings.Load();
            _marginText = _settings.MarginMm.ToString(CultureInfo.InvariantCulture);

            FromSelectionCommand = new RelayCommand(delegate { FromSelection(); });
            PickInModelCommand   = new RelayCommand(delegate { PickInModel(); });
            PickInLinkCommand    = new RelayCommand(delegate { PickInLink(); });
            FindCommand          = new RelayCommand(delegate { Find(); });
            // CopyHostCommand is enabled only while at least one received row is from the host
            // model. CopyRowCommand casts its parameter, so a non-row argument becomes null, and
            // CopyRows then drops it.
            CopyCommand          = new UiCommand(delegate { Copy(Got, false); }, delegate { return Got.Count > 0; });
            CopyHostCommand      = new UiCommand(delegate { Copy(Got, true); },
                                                 delegate { return Got.Any(r => !r.InLink); });
            CopyRowCommand       = new UiCommand(delegate(object row) { CopyRows(new[] { row as ElementLookup }); });
            // Clearing empties the pasted text and Results only; Got is left as it is.
            ClearCommand         = new UiCommand(delegate { InputText = string.Empty; Results.Clear(); Refresh(); });
        }

        /// <summary>
        /// Parent window passed to pickers and dialogs; null until assigned.
        /// </summary>
        public Window OwnerWindow { get; set; }

        /* ---------- списки и их подписи ---------- */

        public ObservableCollection<ElementLookup> Got { get; } = new ObservableCollection<ElementLookup>();
        /// <summary>
        /// Results holds one row per parsed entry, found or not, and then one row per unreadable
        /// fragment; Got holds rows taken from the selection or from picking.
        /// </summary>
        public ObservableCollection<ElementLookup> Results { get; } = new ObservableCollection<ElementLookup>();

        /// <summary>
        /// Example: 5 rows, 2 of them from links, read as "Получено: 5 (из связей: 2)".
        /// </summary>
        public string GotSummary
        {
            get
            {
                if (Got.Count == 0) { return "Пока пусто"; }
                return "Получено: " + Got.Count + LinkPart(Got);
            }
        }

        /// <summary>
        /// When any row is missing, the not-found count replaces the link breakdown. Example: 3
        /// found and 1 missing gives "Найдено: 3, не найдено: 1" with no link part.
        /// </summary>
        public string ResultSummary
        {
            get
            {
                if (Results.Count == 0) { return "Пока пусто"; }
                var found = Results.Count(r => r.Found);
                var lost  = Results.Count - found;
                if (lost > 0) { return "Найдено: " + found + ", не найдено: " + lost; }
                return "Найдено: " + found + LinkPart(Results);
            }
        }

        /// <summary>
        /// Empty string when no row comes from a link, so the summaries end without a trailing
        /// bracket.
        /// </summary>
        private static string LinkPart(IEnumerable<ElementLookup> rows)
        {
            var link = rows.Count(r => r.InLink);
            return link > 0 ? " (из связей: " + link + ")" : string.Empty;
        }

        /// <summary>Вставленный блоком текст. Не сохраняется.</summary>
        private string _inputText = string.Empty;
        /// <summary>
        /// Raw text that Find parses; kept only in memory, unlike the options below.
        /// </summary>
        public string InputText
        {
            get { return _inputText; }
            set { Set(ref _inputText, value); }
        }

        /// <summary>
        /// Each option setter writes through to the settings and saves at once, and skips the save
        /// and the notification when the value is unchanged.
        /// </summary>
        public bool DoSelect
        {
            get { return _settings.Select; }
            set { if (_settings.Select == value) { return; } _settings.Select = value; _settings.Save(); OnChanged(); }
        }

        public bool DoIsolate
        {
            get { return _settings.Isolate; }
            set { if (_settings.Isolate == value) { return; } _settings.Isolate = value; _settings.Save(); OnChanged(); }
        }

        public bool DoClip
        {
            get { return _settings.Clip; }
            set { if (_settings.Clip == value) { return; } _settings.Clip = value; _settings.Save(); OnChanged(); }
        }

        private string _marginText;
        /// <summary>
        /// The typed text is always stored, so the box keeps what the user entered. Only text that
        /// parses in invariant culture reaches the settings, clamped to 0..100000 mm. Example: "-5"
        /// stores 0 and "2.5" stores 2.5, while "2,5" fails to parse and leaves the saved margin as
        /// it was.
        /// </summary>
        public string MarginText
        {
            get { return _marginText; }
            set
            {
                if (!Set(ref _marginText, value)) { return; }
                double mm;
                if (!double.TryParse((value ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out mm))
                { return; }
                _settings.MarginMm = Math.Max(0, Math.Min(100000, mm));
                _settings.Save();
                // MarginMm has no setter, so its change is raised by name here.
                OnChanged("MarginMm");
            }
        }

        public double MarginMm { get { return _settings.MarginMm; } }

        /* ---------- недолгая подсказка ---------- */

        private string _statusText = string.Empty;
        public string StatusText { get { return _statusText; } private set { Set(ref _statusText, value); } }

        private bool _statusVisible;
        public bool StatusVisible { get { return _statusVisible; } private set { Set(ref _statusVisible, value); } }
        private DispatcherTimer _statusTimer;

        /// <summary>
        /// Shows a message for five seconds; a null or empty message hides the status at once. The
        /// timer is created on first use and restarted on each call, so a new message gets the full
        /// five seconds rather than what was left of the previous one.
        /// </summary>
        private void Say(string message)
        {
            StatusText = message ?? string.Empty;
            StatusVisible = !string.IsNullOrEmpty(message);
            if (!StatusVisible) { return; }
            if (_statusTimer == null)
            {
                _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                // The tick stops the timer, so the status hides once per message instead of every
                // five seconds.
                _statusTimer.Tick += (s, e) => { var t = s as DispatcherTimer; if (t != null) { t.Stop(); } StatusVisible = false; };
            }
            _statusTimer.Stop();
            _statusTimer.Start();
        }

        /* ---------- команды ---------- */

        public ICommand FromSelectionCommand { get; }
        public ICommand PickInModelCommand { get; }
        public ICommand PickInLinkCommand { get; }
        public ICommand CopyCommand { get; }
        public ICommand CopyHostCommand { get; }
        public ICommand CopyRowCommand { get; }
        public ICommand FindCommand { get; }
        public ICommand ClearCommand { get; }

        /// <summary>Читает текущее выделение в модели.</summary>
        public void FromSelection()
        {
            // Got is replaced, not appended to, by whatever SelectionReader returns for the
            // current selection.
            if (_uidoc == null) { return; }
            var locator = NewLocator();
            var picked = SelectionReader.Read(_uidoc, locator);
            Got.Clear();
            foreach (var found in picked) { Got.Add(ElementLookup.FromElement(found)); }
            Refresh();

            if (Got.Count == 0)
            {
                Say("Ничего не выделено. Выделите элементы в модели или нажмите «Выбрать в модели».");
                return;
            }
            // When the reader cannot see into links, a selected link shows up as the link instance
            // itself, so the user is pointed to the link-picking command.
            if (!SelectionReader.LinksReadable && picked.Any(f => f.Element is RevitLinkInstance))
            {
                Say("Получено: " + Got.Count + ". В этой версии Revit выделение не показывает элементы"
                    + " внутри связей, в списке сам файл связи. Возьмите их кнопкой «Выбрать в связи».");
                return;
            }
            Say("Получено: " + Got.Count);
        }

        private void PickInModel()
        {
            // Got is rebuilt from the current selection through FromSelection only after the
            // picker reports no error; on error it stays untouched.
            var result = ModelPicker.Pick(OwnerWindow, _uidoc, null, null);
            if (!string.IsNullOrEmpty(result.Error))
            {
                TelretiaDialogMessage("Не удалось начать выбор." + Environment.NewLine + Environment.NewLine + result.Error);
                return;
            }
            FromSelection();
        }

        private void PickInLink()
        {
            // Unlike FromSelection, this appends to Got. A row is skipped when Got already has the
            // same Id text from a source with the same title, compared case-insensitively, so
            // picking twice does not duplicate rows.
            if (_uidoc == null) { return; }
            var locator = NewLocator();
            // With no loaded links, the message names the unloaded ones if there are any, so the
            // user sees why picking is unavailable.
            if (locator.Links.Count == 0)
            {
                TelretiaDialogMessage(locator.UnloadedLinks.Count > 0
                    ? "Загруженных связей нет: " + string.Join(", ", locator.UnloadedLinks) + " выгружены или не найдены."
                    : "В этой модели нет связанных моделей.");
                return;
            }
            var result = ModelPicker.PickReferences(OwnerWindow, _uidoc, ObjectType.LinkedElement,
                "Щёлкайте элементы внутри связей. Esc завершает выбор.", null);
            if (!string.IsNullOrEmpty(result.Error))
            {
                TelretiaDialogMessage("Не удалось начать выбор." + Environment.NewLine + Environment.NewLine + result.Error);
                return;
            }

            int added = 0;
            foreach (var reference in result.References)
            {
                var located = FromReference(locator, reference);
                if (located == null) { continue; }
                var number = located.Number.ToString(CultureInfo.InvariantCulture);
                if (Got.Any(r => r.IdText == number && string.Equals(r.Source, located.SourceTitle, StringComparison.OrdinalIgnoreCase)))
                { continue; }
                Got.Add(ElementLookup.FromElement(located));
                added++;
            }
            Refresh();
            Say(added > 0 ? "Добавлено из связей: " + added : "Из связей ничего не добавилось.");
        }

        /// <summary>Запись выбора в связи до нужного элемента и его документа.</summary>
        private LocatedElement FromReference(ElementLocator locator, Reference reference)
        {
            // Resolves in steps: the reference's ElementId must match a loaded link instance, and
            // LinkedElementId names the element inside that link's document. Any step that fails
            // or throws yields null, and the caller then skips the reference.
            if (reference == null) { return null; }
            var instance = locator.Links.FirstOrDefault(l => l.Id == reference.ElementId);
            if (instance == null) { return null; }
            var element = reference.LinkedElementId;
            if (element == null || element == ElementId.InvalidElementId) { return null; }
            Document linked;
            try { linked = instance.GetLinkDocument(); } catch { return null; }
            if (linked == null) { return null; }
            Element found;
            try { found = linked.GetElement(element); } catch { return null; }
            if (found == null) { return null; }

            return new LocatedElement
            {
                Element = found,
                Document = linked,
                Link = instance,
                Number = ElementIds.Number(element),
                SourceTitle = linked.Title,
                HostBox = ElementLocator.HostBoundingBox(found, instance)
            };
        }

        /// <summary>Копирует Id только переданных строк.</summary>
        public void CopyRows(IEnumerable<ElementLookup> rows)
        {
            // Null rows, including those from a failed cast in CopyRowCommand, are dropped before
            // the emptiness check.
            var chosen = (rows ?? Enumerable.Empty<ElementLookup>()).Where(r => r != null).ToList();
            if (chosen.Count == 0)
            {
                Say("Выделите строки в списке, чтобы скопировать их Id.");
                return;
            }
            Copy(chosen, false);
        }

        private void Copy(IEnumerable<ElementLookup> rows, bool hostOnly)
        {
            // Rows that were not found are skipped. hostOnly formats through FormatIds and
            // otherwise through FormatElements, and blank output means there is nothing to copy.
            var found = rows.Where(r => r.Found).Select(r => r.Element).ToList();
            var text = hostOnly ? IdParser.FormatIds(found) : IdParser.FormatElements(found);
            if (string.IsNullOrWhiteSpace(text))
            {
                Say(hostOnly ? "В списке нет элементов основной модели." : "Копировать нечего.");
                return;
            }
            // Clipboard access can throw while another process holds the clipboard, so the failure
            // becomes a dialog instead of escaping the command.
            try
            {
                Clipboard.SetText(text);
            }
            catch (Exception ex)
            {
                TelretiaDialogMessage("Буфер обмена занят другой программой, попробуйте ещё раз."
                                 + Environment.NewLine + Environment.NewLine + RevitErrors.Explain(ex));
                return;
            }
            // The count is the number of tokens separated by spaces or line breaks in the copied
            // text; for example "12 34\r\n56" counts 3.
            int count = text.Split(new[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
            Say("Скопировано Id: " + count);
        }

        private void Find()
        {
            // Results is rebuilt from scratch on each call, in the order of the parsed entries,
            // with unreadable fragments placed last.
            if (_uidoc == null || _uidoc.Document == null) { return; }
            var parsed = IdParser.ParseEntries(InputText);
            Results.Clear();

            // Input with neither entries nor unreadable fragments shows a hint instead of
            // searching.
            if (parsed.Entries.Count == 0 && parsed.Unreadable.Count == 0)
            {
                Refresh();
                Say("Вставьте Id в поле над кнопкой «Найти»: числа через пробел, запятую или с новой строки.");
                return;
            }

            var locator = NewLocator();
            var found = new List<LocatedElement>();
            foreach (var entry in parsed.Entries)
            {
                var located = locator.Locate(entry.Number, entry.File);
                if (located != null)
                {
                    found.Add(located);
                    Results.Add(ElementLookup.FromElement(located));
                }
                else
                {
                    // A missing entry keeps its number and file and records why it was not found,
                    // using Reason.
                    Results.Add(ElementLookup.FromNumber(entry.Number, entry.File, Reason(locator, entry)));
                }
            }
            foreach (var text in parsed.Unreadable) { Results.Add(ElementLookup.FromText(text)); }
            Refresh();

            // When nothing is found, no select, isolate or crop option is applied.
            if (found.Count == 0)
            {
                Say("Не найдено ни одного элемента из " + parsed.Entries.Count + ".");
                return;
            }

            // The status is built as "found N of M", then the closed-workset count, then the
            // problems from Apply, joined with ". ".
            var parts = new List<string> { "Найдено: " + found.Count + " из " + parsed.Entries.Count };
            int closed = ClosedWorksetCount(found);
            if (closed > 0) { parts.Add("в закрытых рабочих наборах: " + closed + " (их не выделить и не показать, пока набор закрыт)"); }
            var troubled = Apply(found);
            if (troubled != null) { parts.Add(troubled); }
            Say(string.Join(". ", parts));
        }

        /// <summary>Сколько найденных элементов лежит в закрытых рабочих наборах.</summary>
        private int ClosedWorksetCount(IEnumerable<LocatedElement> found)
        {
            // Only workshared documents are checked. Elements without a workset and any read
            // failure are not counted, so the result is a lower bound.
            int count = 0;
            foreach (var f in found)
            {
                try
                {
                    var doc = f.Document;
                    if (doc == null || !doc.IsWorkshared) { continue; }
                    if (f.Element.WorksetId == WorksetId.InvalidWorksetId) { continue; }
                    var workset = doc.GetWorksetTable().GetWorkset(f.Element.WorksetId);
                    if (workset != null && workset.IsValidObject && !workset.IsOpen) { count++; }
                }
                catch { /* набор для элемента прочитать не вышло */ }
            }
            return count;
        }

        /// <summary>Почему Id не нашёлся.</summary>
        private static string Reason(ElementLocator locator, ElementEntry entry)
        {
            // Link-specific reasons apply only to entries tied to a file. An unloaded file is
            // reported before an unknown one, and everything else gets the general not-found
            // reason.
            if (entry.FromLink)
            {
                if (locator.IsUnloadedFile(entry.File)) { return "связь «" + entry.File + "» выгружена, её элементы в модель не загружены"; }
                if (!locator.KnowsFile(entry.File))     { return "файла «" + entry.File + "» нет ни среди открытой модели, ни среди её связей"; }
            }
            return "нет ни в открытой модели, ни в её связях";
        }

        /// <summary>Применить заказанное к найденному. Текст — то, что не получилось.</summary>
        private string Apply(IList<LocatedElement> found)
        {
            // Each service call returns null on success or a message on failure. The messages are
            // joined with "; ", and a null return means no problems.
            var problems = new List<string>();

            // With cropping on, isolation is handed to Clip so that one box serves both, and
            // selection uses plain Select. Without cropping, ShowAndSelect and IsolateInActiveView
            // act separately.
            if (DoClip)
            {
                /* Одна рамка сразу и под подрезкой, и под изоляцией. */
                var box = ElementViewService.BuildBox(found, _settings.MarginMm);
                var clip = ElementViewService.Clip(_uidoc, ViewName, box, DoIsolate ? found : null);
                if (clip != null) { problems.Add("подрезка не вышла: " + clip); }
                if (DoSelect)
                {
                    var select = ElementViewService.Select(_uidoc, found);
                    if (select != null) { problems.Add("выделить не вышло: " + select); }
                }
            }
            else
            {
                if (DoSelect)
                {
                    var select = ElementViewService.ShowAndSelect(_uidoc, found);
                    if (select != null) { problems.Add("выделить не вышло: " + select); }
                }
                if (DoIsolate)
                {
                    var isolate = ElementViewService.IsolateInActiveView(_uidoc, found);
                    if (isolate != null) { problems.Add("изоляция не вышла: " + isolate); }
                }
            }

            // Added whenever isolation or cropping was requested and any found element lies inside
            // a link.
            if (DoIsolate || DoClip)
            {
                if (found.Any(f => f.InLink))
                { problems.Add("элемент внутри связи Revit изолировать не умеет, на виде осталась связь целиком"); }
            }

            return problems.Count > 0 ? string.Join("; ", problems) : null;
        }

        /// <summary>
        /// Fixed watch settings: OnReturn mode and WatchOwnEdits false.
        /// </summary>
        public WatchMode WatchMode { get { return WatchMode.OnReturn; } }

        public bool WatchOwnEdits { get { return false; } }

        public void ModelChanged(ModelChange change)
        {
            // Candidate rows come from both lists and need a positive Number. A row is rechecked
            // when the change is whole, when links changed and the row came from a link, or when
            // its host element or its type was touched.
            if (_uidoc == null || _uidoc.Document == null || change == null) { return; }

            var rows = Got.Concat(Results).Where(r => r.Number > 0).ToList();
            if (rows.Count == 0) { return; }

            bool links = change.Whole || change.Links || LinksChanged(change, rows);

            /* Строки, чей файл не затронут, не трогаются вовсе. */
            var watched = rows.Where(r =>
                change.Whole
                || (links && WatchesLinks(r))
                || HostTouched(change, r)).ToList();
            if (watched.Count == 0) { return; }

            var locator = NewLocator();

            var disappeared = new List<string>();
            var reappeared = new List<string>();
            // Each row compares its state before and after Recheck. Each Id is listed once even if
            // it sits in both Got and Results, and outcomes other than Lost and Back add nothing
            // to the message.
            foreach (var row in watched)
            {
                var was = row.Found;
                var wasGone = row.Gone;
                Recheck(row, locator);
                switch (LookupMessages.GetOutcome(was, wasGone, row.Found))
                {
                    case NavigationState.Lost:  if (!disappeared.Contains(row.IdText)) { disappeared.Add(row.IdText); } break;
                    case NavigationState.Back:  if (!reappeared.Contains(row.IdText))  { reappeared.Add(row.IdText); }  break;
                }
            }

            Refresh();

            /* Молчи, когда сказать нечего. */
            var said = AlraDex.Core.Watch.Glue.Sentences(LookupMessages.FormatLostList(disappeared), LookupMessages.FormatBackList(reappeared));
            if (said != null) { Say(said); }
        }

        /// <summary>Затронуты ли связи, из которых взяты строки.</summary>
        private static bool LinksChanged(ModelChange change, List<ElementLookup> rows)
        {
            // True when link instances are touched as a category, or when a link instance that a
            // row came from was deleted. Numbers that do not convert to an id are dropped.
            if (change.Touches(new[] { BuiltInCategory.OST_RvtLinks })) { return true; }
            /* Удалён экземпляр связи, из которого взята строка. */
            var linkIds = rows.Where(r => r.LinkNumber > 0)
                              .Select(r => ElementIds.From(r.LinkNumber))
                              .Where(id => id != null);
            return change.DeletedAny(linkIds);
        }

        /// <summary>Зависит ли строка от связей.</summary>
        private static bool WatchesLinks(ElementLookup row)
        {
            /* Всё, что найдено не в основной модели, зависит от связей. */
            return row.FoundIn != string.Empty;
        }

        /// <summary>Затронута ли строка основной модели её правкой.</summary>
        private bool HostTouched(ModelChange change, ElementLookup row)
        {
            /* Только строка основной модели: найденная в ней или с её файлом. */
            bool host = row.FoundIn == string.Empty
                        || (row.FoundIn == null && (string.IsNullOrWhiteSpace(row.File)
                                                     || ElementLocator.SameFile(row.File, _uidoc.Document.Title)));
            // Here host is true for rows found in the host model (FoundIn empty), or never found
            // (FoundIn null) whose file is blank or matches the open document's title.
            if (!host) { return false; }
            /* Правка типа тоже касается строки. */
            if (change.Affects(ElementIds.From(row.Number))) { return true; }
            // The type is checked only when a positive TypeNumber is known, and only through
            // IsModified.
            return row.TypeNumber > 0 && change.IsModified(ElementIds.From(row.TypeNumber));
        }

        /// <summary>Сверяет строку с моделью, в которой искалась.</summary>
        private void Recheck(ElementLookup row, ElementLocator locator)
        {
            // FoundIn has three states: an empty string means the row was found in the host, a
            // non-empty title means it was found in a link, and null means it was never found.
            if (row.FoundIn == string.Empty)
            {
                /* Нашлась в основной модели: ищем её снова по Id. */
                var own = locator.Locate(row.Number, _uidoc.Document.Title);
                // A hit that resolves into a link is not accepted for a host row, which is then
                // marked missing.
                if (own != null && !own.InLink) { row.SetElement(own); }
                else { row.MarkMissing("удалён в модели"); }
                return;
            }

            if (row.FoundIn != null)
            {
                /* Нашлась в связи. Если известен экземпляр связи, ищем в нём,
                   иначе по имени файла. */
                if (row.LinkNumber > 0)
                {
                    // With a known instance number, only that instance is searched, so another
                    // instance of the same file cannot revive the row. The reason then reports
                    // whether that instance still exists.
                    var inInstance = InLinkInstance(locator, row.LinkNumber, row.Number);
                    if (inInstance != null) { row.SetElement(inInstance); return; }
                    row.MarkMissing(LinkReason(locator, row.FoundIn,
                                        locator.Links.Any(l => ElementIds.Number(l.Id) == row.LinkNumber)));
                    return;
                }
                // Without an instance number, a hit counts only if it comes from a link whose
                // title matches the stored file.
                var inFile = locator.Locate(row.Number, row.FoundIn);
                if (inFile != null && inFile.InLink && ElementLocator.SameFile(inFile.SourceTitle, row.FoundIn))
                { row.SetElement(inFile); }
                else
                { row.MarkMissing(LinkReason(locator, row.FoundIn, true)); }
                return;
            }

            /* Не найденная раньше строка: ищем по её файлу. */
            var back = locator.Locate(row.Number, row.File);
            // A never-found row is searched by its original file, and a null file is passed as
            // empty when building the reason.
            if (back != null) { row.SetElement(back); }
            else { row.MarkMissing(Reason(locator, new ElementEntry { Number = row.Number, File = row.File ?? string.Empty })); }
        }

        /// <summary>Элемент с таким номером в загруженной связи с данным номером экземпляра.</summary>
        private static LocatedElement InLinkInstance(ElementLocator locator, long linkNumber, long number)
        {
            // Same resolution as FromReference but keyed by stored numbers; any missing piece or
            // exception returns null.
            var instance = locator.Links.FirstOrDefault(l => ElementIds.Number(l.Id) == linkNumber);
            if (instance == null) { return null; }
            var id = ElementIds.From(number);
            if (id == null) { return null; }
            Document linked;
            Element found;
            try
            {
                linked = instance.GetLinkDocument();
                found = linked == null ? null : linked.GetElement(id);
            }
            catch { return null; }
            if (found == null) { return null; }
            return new LocatedElement
            {
                Element = found, Document = linked, Link = instance,
                Number = number, SourceTitle = linked.Title,
                HostBox = ElementLocator.HostBoundingBox(found, instance)
            };
        }

        /// <summary>Почему элемент из связи больше не находится.</summary>
        private static string LinkReason(ElementLocator locator, string file, bool instanceAlive)
        {
            // Checked in order: unloaded file, unknown file, deleted instance. Only when the link
            // is present and the instance is alive is the element itself reported as deleted in
            // the link.
            if (locator.IsUnloadedFile(file)) { return "связь «" + file + "» выгружена, её элементы в модель не загружены"; }
            if (!locator.KnowsFile(file))     { return "связи «" + file + "» в модели больше нет"; }
            if (!instanceAlive) { return "экземпляр связи «" + file + "», из которого взята строка, удалён в модели"; }
            return "удалён в связи «" + file + "»";
        }

        /* ---------- названия видов и вспомогательные вещи ---------- */

        /// <summary>Имя вида подрезки для учётной записи.</summary>
        public string ViewName
        {
            // Built from the OS user name, so different accounts get different view names.
            // Example: user "a:b" gives "TelretiaFind_a-b".
            get { return "TelretiaFind_" + Sanitize(Environment.UserName); }
        }

        private static string Sanitize(string name)
        {
            // Null becomes empty, and each listed character is replaced with a hyphen.
            var safe = name ?? string.Empty;
            foreach (var bad in new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' })
            { safe = safe.Replace(bad, '-'); }
            return safe;
        }

        private ElementLocator NewLocator()
        {
            // Each operation builds its own locator over the current document, or over null when
            // there is no UI document.
            return new ElementLocator(_uidoc != null ? _uidoc.Document : null);
        }

        /* ---------- публикация и уведомления ---------- */

        private void Refresh()
        {
            // The computed properties have no backing fields to notify on their own, so each one
            // is raised here after a list change.
            OnChanged("GotSummary");
            OnChanged("ResultSummary");
            OnChanged("HasLinkRows");
            OnChanged("HasNothingGot");
            OnChanged("HasNothingFound");
            OnChanged("HasLinkResults");
        }

        /// <summary>
        /// All four flags are evaluated on read and change only when Refresh raises them.
        /// </summary>
        public bool HasLinkRows { get { return Got.Any(r => r.InLink); } }
        public bool HasNothingGot { get { return Got.Count == 0; } }
        public bool HasNothingFound { get { return Results.Count == 0; } }
        public bool HasLinkResults { get { return Results.Any(r => r.InLink); } }

        private void TelretiaDialogMessage(string text)
        {
            Core.Views.TelretiaDialog.Message(OwnerWindow, text, DialogTitle);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged([CallerMemberName] string name = null)
        {
            // The handler is copied first so that an unsubscribe between the check and the call
            // cannot lead to a call on null.
            var h = PropertyChanged;
            if (h != null) { h(this, new PropertyChangedEventArgs(name)); }
        }

        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Returns false without notifying when the values are equal; MarginText relies on this
            // to skip parsing and saving.
            if (Equals(field, value)) { return false; }
            field = value;
            OnChanged(name);
            return true;
        }
    }
}
