/*
 * Puts every AlraDex panel on one ribbon tab and shows only the Common panels plus the panels of
 * one section, chosen from a pulldown selector and remembered in a text file in the profile
 * folder. RibbonLayout expects panels to be registered with Register, then CreateSelector, then
 * Finish. Finish adds placeholder panels for empty sections, hands the panel list to
 * RibbonVisibility, reads the saved choice and calls Apply. Apply hides and shows panels, sets the
 * menu items and redraws the selector's face; Select and Reapply both go through it. RibbonSearch
 * shares the selector's panel and adds a command search box that can only be placed after Create
 * has found that panel. It hooks the WPF TextBox that Revit draws for that box, refreshes a
 * dropdown list after a short pause in typing, and launches the chosen command.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Batching;
using App.Store;

namespace AlraDex.Core.Ribbon
{
    /// <summary>
    /// Вся лента AlraDex на ОДНОЙ вкладке. Инструменты распределены по разделам проекта:
    /// общие, BIM, АР, КР, ИОС. Какие из них видны, решает раскрывающаяся кнопка-переключатель,
    /// и выбор запоминается, так что окно после открытия в Revit показывает прежний раздел
    /// (открывается он «Общими», пока пользователь ничего не выбрал).
    /// </summary>
    public static class RibbonLayout
    {
        //Панель и раздел, к которому она относится.
        private class PanelEntry
        {
            /// <summary>
            /// The same Revit panel can come back as a different reference, which is why Find falls
            /// back to comparing Name.
            /// </summary>
            public RibbonPanel Panel;
            public RibbonSection Section;
        }

        /// <summary>
        /// Kept in registration order and holding at most one entry per panel, because Register
        /// rejects a panel that Find already matches by reference or by name.
        /// </summary>
        private static readonly List<PanelEntry> _panels = new List<PanelEntry>();

        //Пункты меню переключателя по разделам.
        private static readonly Dictionary<RibbonSection, PushButton> _sectionItems =
            new Dictionary<RibbonSection, PushButton>();

        /// <summary>
        /// Stays null if CreateSelector failed or was never called; Apply checks for that before it
        /// touches the selector.
        /// </summary>
        private static PulldownButton _selector;

        //Раздел по умолчанию, пока пользователь ничего не выбрал.
        private const RibbonSection DefaultSection = RibbonSection.Common;

        //Правила для панелей общих инструментов: ничего не ужимать.
        private static readonly string[] Fixed =
        {
            "NeverResizeItemWidth", "NeverHideText", "NeverChangeImageSize",
            "NeverCollapsePanel", "NeverTrimTitle", "NeverCollapseItem"
        };

        /// <summary>
        /// PanelRules passes this array as the first argument for a non-Common panel with at most
        /// one visible item, and as the second argument otherwise.
        /// </summary>
        private static readonly string[] Single =
        {
            "NeverCollapsePanel", "NeverChangeImageSize"
        };

        //----- перечень разделов -------------------------------------------

        public static void Register(RibbonPanel panel, RibbonSection section)
        {
            // A null panel is ignored, and a panel that is already known keeps the section it was
            // first registered with.
            if (panel == null)
            {
                return;
            }
            if (Find(panel) != null)
            {
                return;
            }
            _panels.Add(new PanelEntry { Panel = panel, Section = section });
        }

        public static RibbonSection SectionOf(RibbonPanel panel)
        {
            // A panel that was never registered counts as Common.
            var entry = Find(panel);
            return entry == null ? RibbonSection.Common : entry.Section;
        }

        private static PanelEntry Find(RibbonPanel panel)
        {
            if (panel == null)
            {
                return null;
            }
            // The reference match is tried first because it needs no property reads that could
            // throw.
            var byRef = _panels.FirstOrDefault(p => ReferenceEquals(p.Panel, panel));
            if (byRef != null)
            {
                return byRef;
            }
            //Ссылки бывают разными для одной и той же панели, тогда сравниваем по имени.
            string name;
            // If reading Name throws, the panel is treated as unknown.
            try { name = panel.Name; }
            catch { return null; }
            // An empty name is never used as a key, so a nameless panel can only match by
            // reference.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            return _panels.FirstOrDefault(p =>
            {
                // An entry whose own Name getter throws is skipped, so the search still continues.
                try { return string.Equals(p.Panel.Name, name, StringComparison.Ordinal); }
                catch { return false; }
            });
        }

        //----- переключатель -----------------------------------------------

        public static void CreateSelector(UIControlledApplication app, string tabName)
        {
            // Any failure here leaves the selector missing or only partly filled. The search setup
            // below still runs in its own try.
            try
            {
                // This is the same panel name and section that RibbonSearch.Create asks for, so
                // the selector and the search box share one panel.
                var panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Раздел", RibbonSection.Always);

                var assembly = Assembly.GetExecutingAssembly().Location;
                // The name "AlraDexSection" also identifies the button to RibbonTweaks.KeepSize
                // and RibbonTweaks.MarkCurrent.
                _selector = panel.AddItem(new PulldownButtonData("AlraDexSection", "Раздел")) as PulldownButton;
                if (_selector == null)
                {
                    return;
                }
                // SelectorWidth returns 0 if text measuring failed.
                RibbonTweaks.KeepSize("AlraDexSection", SelectorWidth());
                // If RibbonTweaks gives up, marking switches to per-item icons from then on, and
                // the current section is applied again so that the icons show.
                RibbonTweaks.GaveUp += () => { _checkIcons = true; Reapply(); };
                _selector.LongDescription =
                    "Вкладка одна на всё, а кнопка переключает, какие инструменты показывать: "
                    + "общие, координаторские или инструменты конкретного раздела проекта.";

                // One menu item is added per selectable section, in the order of SectionInfo.All.
                // For example, Kr gives item "AlraDexSectionKr", which runs SwitchToKrCommand.
                foreach (var info in SectionInfo.Selectable)
                {
                    var item = new PushButtonData(
                        "AlraDexSection" + info.Section,
                        info.Title,
                        assembly,
                        info.CommandClass)
                    {
                        ToolTip = "Показать инструменты раздела «" + info.Title + "»",
                        LongDescription = "Задумано: " + info.Planned + "."
                    };

                    var button = _selector.AddPushButton(item);
                    if (button != null)
                    {
                        // Names the availability class that Revit consults for this item.
                        button.AvailabilityClassName = typeof(AlwaysAvailable).FullName;
                        // An icon that fails to render leaves the item without that image, but the
                        // item is still kept and registered.
                        try { button.Image = SectionIconRenderer.RenderSectionIcon(info.Section, 16); } catch { }
                        try { button.LargeImage = SectionIconRenderer.RenderSectionIcon(info.Section, 32); } catch { }
                        // Item names are "AlraDexSection" plus the section name, the same string
                        // MarkSelected passes to MarkCurrent.
                        _sectionItems[info.Section] = button;
                    }
                }
            }
            catch
            {
                //Без переключателя всё равно лучше показать все инструменты, чем вообще ничего.
            }

            // Kept outside the selector's try, so the search panel is attempted even when the
            // selector failed, and a search failure is only logged.
            try { RibbonSearch.Create(app, tabName); }
            catch (Exception ex) { Diagnostics.Line("лента: поле поиска не встало: " + ex.Message); }
        }

        //----- приоритеты панелей ------------------------------------------

        private static double SelectorWidth()
        {
            //Самая широкая надпись плюс место под стрелку раскрытия: так кнопка не
            //шевелится, когда в неё вписывают выбранный в ней вариант.
            try
            {
                // The widest of the section titles, measured in Segoe UI at 12 units.
                var widest = 0d;
                var face = new System.Windows.Media.Typeface("Segoe UI");
                foreach (var info in SectionInfo.Selectable)
                {
                    var t = new System.Windows.Media.FormattedText(
                        info.Title, System.Globalization.CultureInfo.CurrentUICulture,
                        System.Windows.FlowDirection.LeftToRight, face, 12,
                        System.Windows.Media.Brushes.Black, 1.0);
                    if (t.WidthIncludingTrailingWhitespace > widest)
                    {
                        widest = t.WidthIncludingTrailingWhitespace;
                    }
                }
                // For example, a widest title of 52.3 gives 53 + 18 = 71. Anything under 22 is
                // raised to the minimum of 40.
                return Math.Max(40, Math.Ceiling(widest) + 18);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Runs again on each Apply, because the number of visible items per panel decides which
        /// rule set a panel gets.
        /// </summary>
        private static void PanelRules()
        {
            foreach (var entry in _panels)
            {
                try
                {
                    var id = entry.Panel.Name;
                    // Common panels always get the full Fixed set, whatever they contain.
                    if (entry.Section == RibbonSection.Common)
                    {
                        RibbonTweaks.PanelRule(id, Fixed, null);
                    }
                    else if (RibbonVisibility.VisibleCount(entry.Panel) <= 1)
                    {
                        RibbonTweaks.PanelRule(id, Single, null);
                    }
                    else
                    {
                        RibbonTweaks.PanelRule(id, null, Single);
                    }
                }
                catch { }
            }
        }

        //----- сборка ленты ------------------------------------------------

        public static void Finish(UIControlledApplication app, string tabName)
        {
            // Order matters: placeholders come first, then RibbonVisibility receives the
            // registered panel/section pairs, then the saved choice is applied.
            try
            {
                //Раздел, в котором пока нечего показать, всё равно виден на ленте заглушкой.
                CreatePlaceholders(app, tabName);

                RibbonVisibility.Collect(_panels.Select(p => new KeyValuePair<RibbonPanel, RibbonSection>(p.Panel, p.Section)));

                RibbonSection section;
                // A stored "Kr" gives Kr, while "Xyz" fails to parse and gives Common. A numeric
                // string such as "7" parses, but SectionInfo.Get returns null for it, so Common is
                // used as well.
                if (!Enum.TryParse(LoadSelection(), out section) || SectionInfo.Get(section) == null)
                {
                    section = DefaultSection;
                }
                Apply(section);
            }
            catch
            {
                //Панели остаются такими, какими были: вкладка не должна пропасть из-за переключателя.
            }
        }

        /// <summary>
        /// Only sections that have no registered panel get a placeholder panel.
        /// </summary>
        private static void CreatePlaceholders(UIControlledApplication app, string tabName)
        {
            var assembly = Assembly.GetExecutingAssembly().Location;

            foreach (var info in SectionInfo.Selectable)
            {
                if (_panels.Any(p => p.Section == info.Section))
                {
                    continue;
                }

                try
                {
                    // The placeholder panel is titled with the section's title.
                    var panel = RibbonHelper.GetOrCreatePanel(app, tabName, info.Title, info.Section);
                    // The name "AlraDexSoon" plus the section keeps it apart from the selector
                    // items. The hyphen and line break split the label over two lines;
                    // RibbonText.OneLine would rejoin it as one word, because a lowercase letter
                    // follows the break.
                    var item = new PushButtonData(
                        "AlraDexSoon" + info.Section,
                        "В разра-\nботке",
                        assembly,
                        "AlraDex.Core.Ribbon.PlaceholderCommand")
                    {
                        ToolTip = "Раздел «" + info.Title + "» ещё не наполнен",
                        LongDescription = "Задумано: " + info.Planned + "."
                    };
                    var button = panel.AddItem(item) as PushButton;
                    if (button != null)
                    {
                        //Заглушка видна, но не нажимается.
                        button.Enabled = false;
                        try { button.LargeImage = ClockIconRenderer.RenderClockIcon(32); } catch { }
                        try { button.Image = ClockIconRenderer.RenderClockIcon(16); } catch { }
                    }
                }
                catch
                {
                    //Нарисовать заглушку не получилось, это не повод не показать саму вкладку.
                }
            }
        }

        /// <summary>
        /// Re-runs Apply with the last applied section, for example after RibbonTweaks gives up.
        /// </summary>
        public static void Reapply()
        {
            Apply(_current);
        }

        //Переключение раздела пользователем: оно же записывает выбор.
        public static void Select(RibbonSection section)
        {
            Apply(section);
            SaveSelection(section.ToString());
        }

        /// <summary>
        /// Starts as Common and is changed only by Apply, after any fallback has been made.
        /// </summary>
        private static RibbonSection _current = DefaultSection;

        /// <summary>
        /// Works out which sections are live, picks a live section, updates the menu items and the
        /// mark, shows or hides panels, redoes the width rules, and then redraws the selector's
        /// face.
        /// </summary>
        private static void Apply(RibbonSection selected)
        {
            //Живы только те разделы, в которых есть хоть одна видимая панель.
            var live = new HashSet<RibbonSection>();
            foreach (var entry in _panels)
            {
                // Common counts as live as soon as it has any registered panel, without checking
                // for visible items.
                if (entry.Section == RibbonSection.Common)
                {
                    live.Add(entry.Section);
                    continue;
                }
                try
                {
                    if (RibbonVisibility.PanelHasVisible(entry.Panel))
                    {
                        live.Add(entry.Section);
                    }
                }
                catch { live.Add(entry.Section); }
            }

            // For example, if Kr is chosen but none of its panels has a visible item, and live is
            // {Common, Ar}, then Common is picked as the first live entry in SectionInfo order. If
            // nothing is live, the chosen section is kept.
            if (!live.Contains(selected))
            {
                var first = SectionInfo.Selectable.FirstOrDefault(i => live.Contains(i.Section));
                if (first != null)
                {
                    selected = first.Section;
                }
            }

            //Пункты меню перемены раздела исчезают вместе с разделом.
            foreach (var pair in _sectionItems)
            {
                // Menu items of sections with no live panel are hidden, so they cannot be chosen.
                try { pair.Value.Visible = live.Contains(pair.Key); }
                catch { }
            }

            // The mark is set before _current, and both use the section after any fallback.
            MarkSelected(selected);
            _current = selected;

            //Выбор раздела делается прятанием панелей, а не пересозданием ленты.
            foreach (var entry in _panels)
            {
                try
                {
                    // Even in the chosen section, a panel is hidden if it has no visible item.
                    var show = entry.Section == RibbonSection.Common || entry.Section == selected;
                    entry.Panel.Visible = show && RibbonVisibility.PanelHasVisible(entry.Panel);
                }
                catch { }
            }

            //Правила ширины заново, уже по оставшимся панелям.
            PanelRules();

            // The selector's text, tooltip and icons follow the section that was actually applied.
            var entry2 = SectionInfo.Get(selected);
            if (_selector != null && entry2 != null)
            {
                try { _selector.ItemText = entry2.Title; } catch { }
                try { _selector.ToolTip = "Показаны инструменты раздела «" + entry2.Title + "». Нажмите, чтобы выбрать другой."; } catch { }
                try { _selector.LargeImage = SectionIconRenderer.RenderSectionIcon(selected, 32); } catch { }
                try { _selector.Image = SectionIconRenderer.RenderSectionIcon(selected, 16); } catch { }
            }
        }

        //Выбранный пункт отмечается через RibbonTweaks, а если это не удалось,
        //то картинками пунктов меню.

        private static bool _checkIcons;

        private static void MarkSelected(RibbonSection selected)
        {
            if (!_checkIcons)
            {
                if (_selector != null)
                {
                    // The second name matches the item names given in CreateSelector, for example
                    // "AlraDexSectionAr".
                    RibbonTweaks.MarkCurrent("AlraDexSection", "AlraDexSection" + selected);
                }
                // This is checked right after the attempt, so a failure in this call already falls
                // through to drawing icons.
                if (RibbonTweaks.CurrentGaveUp)
                {
                    _checkIcons = true;
                }
            }
            if (!_checkIcons)
            {
                return;
            }
            // Every item's icon is redrawn, with the current flag true only for the selected one.
            foreach (var pair in _sectionItems)
            {
                bool current = pair.Key == selected;
                try { pair.Value.Image = SectionIconRenderer.RenderSectionIcon(pair.Key, 16, current); } catch { }
                try { pair.Value.LargeImage = SectionIconRenderer.RenderSectionIcon(pair.Key, 32, current); } catch { }
            }
        }

        //----- запоминание выбора ------------------------------------------

        private static string SettingsPath
        {
            // The folder is created on each access, so SaveSelection does not fail on a fresh
            // profile.
            get
            {
                var folder = ProfileFolder.Root;
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, "ribbon.txt");
            }
        }

        private static string LoadSelection()
        {
            try
            {
                var file = SettingsPath;
                // A missing file, or one that holds only whitespace, reads as "Common".
                return File.Exists(file) ? (File.ReadAllText(file).Trim() is { Length: > 0 } text ? text : RibbonSection.Common.ToString()) : RibbonSection.Common.ToString();
            }
            catch { return RibbonSection.Common.ToString(); }
        }

        private static void SaveSelection(string name)
        {
            // A write failure is ignored, and the choice is then lost on the next start.
            try { File.WriteAllText(SettingsPath, name ?? RibbonSection.Common.ToString()); }
            catch { }
        }
    }

    /// <summary>
    /// Поиск команд на ленте: поле ввода (над ним может стоять кнопка кабинета),
    /// под полем раскрывается список команд, стрелки и листание выбирают,
    /// Enter или щелчок запускают команду через CommandLauncher, Esc закрывает.
    /// </summary>
    public static class RibbonSearch
    {
        /// <summary>
        /// This one name is used for the Revit text box, for KeepSize, and by IsOurs to recognise
        /// the WPF box that Revit draws.
        /// </summary>
        public const string FieldName = "AlraDexSearch";

        //Подсказка в пустом поле и заголовок сообщений.
        private const string Title = "Поиск команд";
        //Кнопка кабинета над полем поиска.
        public const string AccountButtonName = "AlraDexAccountQuick";

        //Пауза после последней буквы перед списком: на бегущем наборе список не должен
        //перестраиваться под каждую букву.
        private static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(120);

        /// <summary>
        /// _field is the Revit API text box. _box is the WPF TextBox found through focus, and it is
        /// null until that box has first had keyboard focus.
        /// </summary>
        private static TextBox _field;
        private static System.Windows.Controls.TextBox _box;
        /// <summary>
        /// The same SearchList instance is the dropdown's DataContext and is also used by
        /// OnEnterPressed.
        /// </summary>
        private static readonly SearchList List = new SearchList();
        private static System.Windows.Controls.Primitives.Popup _popup;
        private static SearchDropdown _view;
        private static System.Windows.Threading.DispatcherTimer _timer;
        /// <summary>
        /// Kept in a field so that AddHandler and RemoveHandler receive the same delegate instance.
        /// </summary>
        private static readonly System.Windows.Input.KeyEventHandler KeyHandler = OnKey;
        /// <summary>
        /// The class handler can only be registered once per process, so this guards against
        /// repeats.
        /// </summary>
        private static bool _classHooked;
        private static bool _announced;

        //Кнопка кабинета: если задана, ложится в стек над полем поиска.
        public static PushButtonData AccountButton { get; set; }

        /// <summary>
        /// True once the WPF box has been found and attached.
        /// </summary>
        public static bool Live { get { return _box != null; } }

        /// <summary>
        /// Only finds and renames the panel. The field itself is added by Place, which returns
        /// doing nothing if this has not run.
        /// </summary>
        public static void Create(UIControlledApplication app, string tabName)
        {
            //Поле поиска встаёт на ту же панель, что и переключатель разделов.
            _panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Раздел", RibbonSection.Always);
            try { _panel.Title = "Раздел и поиск"; } catch { }
        }

        /// <summary>
        /// Adds the text box, stacked under the account button when AccountButton is set, then
        /// wires Revit's Enter event and the WPF hook.
        /// </summary>
        public static void Place()
        {
            var panel = _panel;
            if (panel == null)
            {
                return;
            }
            var data = new TextBoxData(FieldName)
            {
                ToolTip = "Найти команду AlraDex по нескольким буквам и запустить",
                LongDescription = "Наберите часть названия или слово из подсказки: под полем появится список команд с иконками. "
                    + "Стрелки выбирают, Enter или щелчок запускают, Esc закрывает. "
                    + "Находятся команды всех разделов, в том числе убранные с ленты в личном кабинете."
            };
            try { data.Image = SearchIconRenderer.RenderSearchIcon(16); } catch { }

            //Кабинет и поле ставятся одним стеком; если не вышло, поле идёт отдельной кнопкой.
            _field = null;
            var account = AccountButton;
            if (account != null)
            {
                try
                {
                    // The stack order is account button first, then the field, which is why the
                    // field is read from index 1.
                    var stacked = panel.AddStackedItems(account, data);
                    if (stacked != null && stacked.Count > 1)
                    {
                        _field = stacked[1] as TextBox;
                    }
                }
                catch (Exception ex)
                {
                    Diagnostics.Line("лента: кабинет над полем поиска не встал: " + ex.Message);
                }
            }
            if (_field == null)
            {
                _field = panel.AddItem(data) as TextBox;
            }
            if (_field == null)
            {
                return;
            }
            try
            {
                // If one of these settings throws, the rest are skipped, but the field is still
                // used.
                _field.PromptText = Title;
                _field.Width = 130;
                _field.SelectTextOnFocus = true;
                _field.ShowImageAsButton = false;
            }
            catch
            {
            }
            // Revit's own Enter event is a second launch path, next to OnKey on the WPF box.
            _field.EnterPressed += OnEnterPressed;
            RibbonTweaks.KeepSize(FieldName, 0);
            if (account != null)
            {
                RibbonTweaks.KeepSize(AccountButtonName, 0);
            }
            Hook();
        }

        //Панель, на которую встаёт поле; её находит Create.
        private static RibbonPanel _panel;

        //Поле ввода, которое Revit рисует для нашей кнопки, ловится обработчиком на классе
        //TextBox: своё поле узнаётся по DataContext в дереве (см. IsOurs).
        private static void Hook()
        {
            // Only one class handler is wanted; later calls return here.
            if (_classHooked)
            {
                return;
            }
            try
            {
                // Runs for every WPF TextBox that gets keyboard focus. The last argument makes it
                // fire even for events that are already handled.
                System.Windows.EventManager.RegisterClassHandler(
                    typeof(System.Windows.Controls.TextBox),
                    System.Windows.UIElement.GotKeyboardFocusEvent,
                    (System.Windows.Input.KeyboardFocusChangedEventHandler)OnAnyFocus, true);
                _classHooked = true;
            }
            catch (Exception ex)
            {
                Diagnostics.Line("лента: поиск не подключился к полю: " + ex.Message);
            }
        }

        /// <summary>
        /// A box that is already attached only reschedules, so returning to the field reopens the
        /// list for its current text. A new matching box is attached first.
        /// </summary>
        private static void OnAnyFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            try
            {
                if (!(sender is System.Windows.Controls.TextBox box))
                {
                    return;
                }
                if (object.ReferenceEquals(box, _box))
                {
                    Schedule();
                    return;
                }
                if (!IsOurs(box))
                {
                    return;
                }
                Attach(box);
                Schedule();
            }
            catch
            {
            }
        }

        //Наше ли поле: ищем DataContext с нашим именем среди ближайших родителей.
        public static bool IsOurs(System.Windows.DependencyObject box)
        {
            var node = box;
            // Checks the box itself and up to five ancestors, six nodes in all, for a DataContext
            // that AdRibbon.IsNamed matches with FieldName.
            for (int i = 0; node != null && i < 6; i++, node = System.Windows.Media.VisualTreeHelper.GetParent(node))
            {
                if (node is System.Windows.FrameworkElement fe && AdRibbon.IsNamed(fe.DataContext, FieldName))
                {
                    return true;
                }
            }
            return false;
        }

        private static void Attach(System.Windows.Controls.TextBox box)
        {
            // Only one box is attached at a time: the previous one loses its handlers and the list
            // closes.
            Detach();
            _box = box;
            // Registered with handledEventsToo, so arrow keys and Enter are seen even if the
            // ribbon has already handled them.
            box.AddHandler(System.Windows.UIElement.PreviewKeyDownEvent, KeyHandler, true);
            box.TextChanged += OnText;
            box.LostKeyboardFocus += OnLost;
            box.IsVisibleChanged += OnVisible;
            if (!_announced)
            {
                _announced = true;
                Diagnostics.Line("лента: поле поиска подключено (" + box.GetType().FullName + ")");
            }
        }

        private static void Detach()
        {
            if (_box == null)
            {
                return;
            }
            _box.RemoveHandler(System.Windows.UIElement.PreviewKeyDownEvent, KeyHandler);
            _box.TextChanged -= OnText;
            _box.LostKeyboardFocus -= OnLost;
            _box.IsVisibleChanged -= OnVisible;
            _box = null;
            Close();
        }

        private static void OnText(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            Schedule();
        }

        /// <summary>
        /// Each call restarts the timer. Letters typed at 0, 50 and 100 ms give a single Refresh at
        /// about 220 ms.
        /// </summary>
        private static void Schedule()
        {
            if (_timer == null)
            {
                // Created on first use, on the dispatcher of the thread that is handling the text
                // box.
                _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Input);
                _timer.Interval = Pause;
                _timer.Tick += (s, e) => { _timer.Stop(); Refresh(); };
            }
            _timer.Stop();
            _timer.Start();
        }

        private static void Refresh()
        {
            try
            {
                _timer?.Stop();
                var text = _box?.Text ?? string.Empty;
                // The list closes if there is no box, if the text is blank, or if focus has left
                // the box, because a late tick must not reopen it.
                if (_box == null || string.IsNullOrWhiteSpace(text) || !_box.IsKeyboardFocusWithin)
                {
                    Close();
                    return;
                }
                // The list is rebuilt from all catalogue commands for the current text before it
                // is shown.
                List.Update(CommandCatalog.All, text);
                Open();
            }
            catch (Exception ex)
            {
                Diagnostics.Line("лента: список поиска не построился: " + ex.Message);
                Close();
            }
        }

        private static void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                var open = _popup != null && _popup.IsOpen;
                switch (e.Key)
                {
                    // The first Escape closes an open list, and a second Escape clears the text.
                    // Otherwise the key is left to the ribbon.
                    case System.Windows.Input.Key.Escape:
                        if (open)
                        {
                            Close();
                            e.Handled = true;
                        }
                        else if (!string.IsNullOrEmpty(_box?.Text))
                        {
                            _box.Clear();
                            e.Handled = true;
                        }
                        break;

                    case System.Windows.Input.Key.Enter:
                        if (string.IsNullOrWhiteSpace(_box?.Text))
                        {
                            break;
                        }
                        // Refreshes synchronously, so Enter within the pause still uses the latest
                        // text before running the selected entry.
                        Refresh();
                        if (List.Selected != null)
                        {
                            Run(List.Selected.Entry);
                        }
                        e.Handled = true;
                        break;

                    case System.Windows.Input.Key.Up:
                    case System.Windows.Input.Key.Down:
                        // With the list closed, an arrow only opens it. Handled is then set only
                        // if the list really opened, so otherwise the key keeps its usual effect.
                        if (!open)
                        {
                            Refresh();
                        }
                        else
                        {
                            List.Move(e.Key == System.Windows.Input.Key.Down ? 1 : -1);
                        }
                        _view?.ShowSelected();
                        e.Handled = _popup != null && _popup.IsOpen;
                        break;

                    case System.Windows.Input.Key.PageUp:
                    case System.Windows.Input.Key.PageDown:
                        //Листание открытого списка по восемь строк.
                        if (!open)
                        {
                            break;
                        }
                        // Moves the selection eight rows at a time, forward for PageDown and
                        // backward for PageUp.
                        List.Move(e.Key == System.Windows.Input.Key.PageDown ? 8 : -8);
                        _view?.ShowSelected();
                        e.Handled = true;
                        break;
                }
            }
            catch
            {
            }
        }

        private static void OnLost(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            //Фокус ушёл на строку списка щелчком: список не закрываем, пока идёт выбор.
            if (_view != null && _popup != null && _popup.IsOpen && _view.IsMouseOver)
            {
                return;
            }
            Close();
        }

        private static void OnVisible(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // A box that becomes invisible closes the list, because StaysOpen keeps the popup up
            // otherwise.
            if (_box != null && !_box.IsVisible)
            {
                Close();
            }
        }

        /// <summary>
        /// The popup and its view are built on first use and reused. PlacementTarget is set each
        /// time, because the attached box can change.
        /// </summary>
        private static void Open()
        {
            if (_box == null)
            {
                return;
            }
            if (_popup == null)
            {
                _view = new SearchDropdown { DataContext = List };
                AlraDex.Core.Themes.ThemeManager.Attach(_view);
                _view.RowClicked += row => Run(row?.Entry);
                //Щелчок по списку возвращает фокус в поле, но не сразу после запуска команды.
                _view.PreviewMouseUp += (s, e) =>
                {
                    // Focus is not pulled back into the box within one second of a launch, so the
                    // command that just started keeps focus.
                    if (!e.Handled && _box != null && (DateTime.UtcNow - _ranAt).TotalSeconds > 1)
                    {
                        _box.Focus();
                    }
                };
                _popup = new System.Windows.Controls.Primitives.Popup
                {
                    Child = _view,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                    StaysOpen = true,
                    AllowsTransparency = true,
                    Focusable = false,
                    PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.None
                };
            }
            _popup.PlacementTarget = _box;
            _popup.VerticalOffset = 2;
            if (_popup.IsOpen)
            {
                //Сдвиг туда и обратно заставляет открытый Popup заново рассчитать своё
                //положение под полем, ширина которого могла измениться.
                _popup.HorizontalOffset += 0.01;
                _popup.HorizontalOffset -= 0.01;
            }
            else
            {
                _popup.IsOpen = true;
            }
            // Keeps the selected row in view after the list has been rebuilt.
            _view.ShowSelected();
        }

        private static void Close()
        {
            // Stopping the timer keeps a pending Refresh from reopening the list right after it
            // was closed.
            _timer?.Stop();
            if (_popup != null && _popup.IsOpen)
            {
                _popup.IsOpen = false;
            }
        }

        //Клик по элементу списка или Enter: поле очищается, список закрывается,
        //команда запускается через диспетчер Revit, ошибка команды показывается окном.
        private static DateTime _ranAt = DateTime.MinValue;

        /// <summary>
        /// A null entry, for example a click outside any row, does nothing.
        /// </summary>
        private static void Run(CommandEntry entry)
        {
            if (entry == null)
            {
                return;
            }
            //Метка запуска: щелчки и Enter сразу после него не повторяют запуск.
            _ranAt = DateTime.UtcNow;
            Close();
            try
            {
                if (_box != null)
                {
                    // OnText is removed while the box is cleared, so clearing does not schedule a
                    // refresh.
                    _box.TextChanged -= OnText;
                    _box.Clear();
                    _box.TextChanged += OnText;
                }
                // Focus leaves the ribbon box before the command is queued.
                System.Windows.Input.Keyboard.ClearFocus();
            }
            catch
            {
            }
            // The launch is handed to RevitQueue with a description; a returned error is
            // shown in a message box.
            RevitQueue.Post(app =>
            {
                var error = CommandLauncher.Launch(app, entry, null);
                if (error != null)
                {
                    // The error is shown with no owner window and the search title as caption.
                    Views.TelretiaDialog.Message(null, error, Title);
                }
            }, "запуск команды «" + entry.Title + "» из поиска на ленте");
        }

        //Enter, который Revit передаёт полю ленты: поле очищается, по запросу
        //находится первая подходящая команда и запускается.
        private static void OnEnterPressed(object sender, Autodesk.Revit.UI.Events.TextBoxEnterPressedEventArgs e)
        {
            string text;
            try
            {
                // The query comes from the Revit text box value, trimmed; a read failure counts as
                // empty.
                text = (_field?.Value as string ?? string.Empty).Trim();
            }
            catch
            {
                text = string.Empty;
            }
            try
            {
                // The field is cleared even when nothing will be launched.
                _field.Value = string.Empty;
            }
            catch
            {
            }
            //Enter сразу после запуска из списка не повторяет запуск.
            if (text.Length == 0 || (DateTime.UtcNow - _ranAt).TotalSeconds < 2)
            {
                return;
            }
            var app = e?.Application;
            if (app == null)
            {
                return;
            }
            // Searches with the same list as the dropdown and takes its selected entry after the
            // update.
            List.Update(CommandCatalog.All, text);
            var entry = List.Selected?.Entry;
            if (entry == null)
            {
                Views.TelretiaDialog.Message(null, "Команда по запросу «" + text + "» не нашлась.", Title);
                return;
            }
            // Marked before the launch, so a repeated Enter during it is ignored.
            _ranAt = DateTime.UtcNow;
            // Launched directly with the event's application, not through RevitQueue as Run
            // does.
            var error = CommandLauncher.Launch(app, entry, null);
            if (error != null)
            {
                Views.TelretiaDialog.Message(null, error, Title);
            }
        }
    }
}
