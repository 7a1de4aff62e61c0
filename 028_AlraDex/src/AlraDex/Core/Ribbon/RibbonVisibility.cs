/*
 * Decides which add-in ribbon buttons are shown and keeps the hidden ones in a per-profile text
 * file, one name per line. Collect rebuilds three caches from the given panels and sorts the
 * entries like the ribbon. The caches are the items it touches, those items grouped per panel, and
 * RibbonEntry rows for the list. It then reloads the hidden set and applies it through
 * RibbonItem.Visible. Empty names and locked names always stay visible, and locked names are
 * dropped from the set on load and on save. Save and Reload replace the set, reapply it and call
 * RibbonLayout.Reapply. The panel queries read the cache left by the last Collect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using Batching;

namespace AlraDex.Core.Ribbon
{
    /// <summary>
    /// Что из ленты показывается.
    /// Скрывается через RibbonItem.Visible, в файл занесены только скрытые —
    /// новая команда после обновления видна сразу.
    /// </summary>
    public static class RibbonVisibility
    {
        /// <summary>Эти кнопки не скрываются никогда.</summary>
        static readonly HashSet<string> Locked = new HashSet<string>(StringComparer.Ordinal)
        {
            "AlraDexSection",
            "Account"
        };

        /// <summary>Панели последнего сбора и их кнопки.</summary>
        static readonly List<PanelEntry> _panels = new List<PanelEntry>();

        /// <summary>
        /// Only items that passed Collect's filters. ApplyToRibbon changes the visibility of these
        /// items and no others.
        /// </summary>
        static readonly List<RibbonItem> _items = new List<RibbonItem>();
        static readonly List<RibbonEntry> _entries = new List<RibbonEntry>();
        static string FilePath
        {
            get { return ProfileFolder.PathOf(new[] { "ribbon-hidden.txt" }); }
        }

        /// <summary>
        /// Returns the live list itself. Each Collect clears it and fills it again.
        /// </summary>
        public static IList<RibbonEntry> Entries { get { return _entries; } }

        /// <summary>
        /// Always replaced as a whole by Collect, Reload or Save, never changed in place.
        /// </summary>
        static HashSet<string> _hidden = new HashSet<string>(StringComparer.Ordinal);

        public static bool IsHidden(string name)
        {
            return _hidden.Contains(name);
        }

        /// <summary>
        /// Видна ли кнопка по текущему списку скрытых: пустое имя и защищённые видны всегда.
        /// </summary>
        public static bool IsVisibleNow(string name)
        {
            // "Account" is visible even if some caller put it in the set, and an empty name is
            // visible by definition.
            return string.IsNullOrEmpty(name) || Locked.Contains(name) || !_hidden.Contains(name);
        }

        public static void Collect(IEnumerable<KeyValuePair<RibbonPanel, RibbonSection>> panels)
        {
            // All caches are cleared first, so a Collect that stops part-way leaves only what it
            // had gathered so far.
            _items.Clear();
            _panels.Clear();
            _entries.Clear();
            _hidden = Load();

            int k = 0;

            foreach (var source in panels)
            {
                RibbonPanel panel = source.Key;
                if (panel == null || source.Value == RibbonSection.None)
                    continue;
                // Counted before GetItems, so a panel whose items cannot be read still uses up a
                // number, leaving a gap in PanelOrder.
                k++;

                string panelName = RibbonHelper.GetPanelTitle(panel);

                System.Collections.Generic.IList<RibbonItem> items;
                // A panel whose items cannot be read gets no PanelEntry, so VisibleCount and
                // PanelHasVisible treat it as unknown.
                try { items = panel.GetItems(); } catch { continue; }
                if (items == null)
                    continue;

                int n = 0;
                PanelEntry pe = new PanelEntry { Panel = panel };
                _panels.Add(pe);

                foreach (var item in items)
                {
                    if (item == null)
                        continue;
                    // Counted before the name checks, so skipped items still take a position.
                    // ButtonOrder therefore follows the position on the panel.
                    n++;

                    string name;
                    string text;
                    try { name = item.Name; text = item.ItemText; }
                    catch { continue; }

                    // Items with an empty name or the AlraDexSoon prefix never enter the list,
                    // and ApplyToRibbon never changes their visibility.
                    if (string.IsNullOrEmpty(name) || name.StartsWith("AlraDexSoon", StringComparison.Ordinal))
                        continue;

                    // Иконки есть только у RibbonButton; не прочитались — строка без иконок.
                    System.Windows.Media.ImageSource small = null, large = null;
                    var rb = item as RibbonButton;
                    if (rb != null)
                    {
                        try { small = rb.Image; large = rb.LargeImage; }
                        catch { }
                    }

                    // The item goes into both caches and the list only after passing every filter.
                    _items.Add(item);
                    pe.Items.Add(item);
                    // The title falls back to the internal name when ItemText is null, and is
                    // turned into one line.
                    _entries.Add(new RibbonEntry
                    {
                        Name = name,
                        Title = RibbonText.OneLine(text ?? name),
                        PanelName = panelName,
                        Section = source.Value,
                        SectionOrder = SectionOrderOf(source.Value),
                        PanelOrder = k,
                        ButtonOrder = n,
                        Protected = Locked.Contains(name),
                        Image = small,
                        LargeImage = large
                    });
                }
            }

            // The key triple is unique for every row. PanelOrder differs per panel and ButtonOrder
            // per item, so the sort order is fully determined.
            _entries.Sort(delegate(RibbonEntry a, RibbonEntry b)
            {
                // Раздел, панель, порядок внутри панели: список повторяет ленту.
                int s = a.SectionOrder.CompareTo(b.SectionOrder);
                if (s != 0)
                    return s;
                int p = a.PanelOrder.CompareTo(b.PanelOrder);
                return p != 0 ? p : a.ButtonOrder.CompareTo(b.ButtonOrder);
            });

            ApplyToRibbon();
        }

        /// <summary>
        /// Сколько кнопок на панели видно. До первого сбора — int.MaxValue.
        /// </summary>
        public static int VisibleCount(RibbonPanel panel)
        {
            // Panels are matched by reference. A null panel, a panel from before the last Collect,
            // or a panel with no listed items gives int.MaxValue.
            var pe = panel == null ? null : _panels.FirstOrDefault(p => ReferenceEquals(p.Panel, panel));
            if (pe == null || pe.Items.Count == 0)
                return int.MaxValue;

            int n = 0;
            foreach (var item in pe.Items)
            {
                try
                {
                    string name = item.Name;
                    // Same rule as IsVisibleNow. For example, 5 listed items, 2 of them hidden,
                    // gives 3.
                    if (string.IsNullOrEmpty(name) || Locked.Contains(name) || !_hidden.Contains(name))
                        n++;
                }
                catch
                {
                    n++; // не прочиталась — не считаем скрытой
                }
            }
            return n;
        }

        /// <summary>
        /// Есть ли на панели хоть одна видимая кнопка.
        /// </summary>
        public static bool PanelHasVisible(RibbonPanel panel)
        {
            // An unknown or empty panel counts as having visible buttons.
            if (panel == null)
                return true;

            var pe = _panels.FirstOrDefault(p => ReferenceEquals(p.Panel, panel));
            if (pe == null || pe.Items.Count == 0)
                return true;

            foreach (var item in pe.Items)
            {
                try
                {
                    string name = item.Name;
                    if (string.IsNullOrEmpty(name) || Locked.Contains(name) || !_hidden.Contains(name))
                        return true;
                }
                catch
                {
                    return true; // не прочиталась — лучше показать панель, чем пустоту
                }
            }

            return false;
        }

        /// <summary>
        /// Position in SectionInfo.All. A section not found there sorts after all the others.
        /// </summary>
        static int SectionOrderOf(RibbonSection section)
        {
            var all = SectionInfo.All;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].Section == section)
                    return i;
            }

            return int.MaxValue;
        }

        /// <summary>Тема сменилась — иконки строк пересчитываются под неё.</summary>
        internal static void Retheme()
        {
            // Runs on each row's current icons and replaces them in place with RibbonIcons.Themed
            // results.
            foreach (var e in _entries)
            {
                e.Image = RibbonIcons.Themed(e.Image);
                e.LargeImage = RibbonIcons.Themed(e.LargeImage);
            }
        }

        /// <summary>
        /// Rereads only the file. The items are not collected again, so the cached set from the
        /// last Collect is what gets updated.
        /// </summary>
        public static void Reload()
        {
            _hidden = Load();
            ApplyToRibbon();
            RibbonLayout.Reapply();
        }

        public static void Save(IEnumerable<string> hiddenNames)
        {
            // A null argument means nothing is hidden, and locked names are stripped before
            // anything is stored.
            _hidden = new HashSet<string>(
                (hiddenNames ?? Enumerable.Empty<string>()).Where(n => !Locked.Contains(n)),
                StringComparer.Ordinal);

            try
            {
                // The folder is created first. Any file error is swallowed, so the new set is
                // still applied in memory even if it was not written.
                string dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                // Written in ordinal order, so the file's content depends only on the set.
                File.WriteAllLines(FilePath, _hidden.OrderBy(n => n, StringComparer.Ordinal));
            }
            catch { }

            ApplyToRibbon();
            RibbonLayout.Reapply();
        }

        static void ApplyToRibbon()
        {
            foreach (var item in _items)
            {
                try
                {
                    string name = item.Name;
                    // Reading the name or setting Visible may throw for one item. That item is
                    // skipped and the rest are still updated.
                    item.Visible = string.IsNullOrEmpty(name) || Locked.Contains(name) || !_hidden.Contains(name);
                }
                catch { }
            }
        }

        static HashSet<string> Load()
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // A missing or unreadable file yields an empty set, so every button is shown.
                if (File.Exists(FilePath))
                {
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        // Lines are trimmed. Blank lines and locked names are skipped, and
                        // duplicates collapse in the set.
                        string name = (line ?? string.Empty).Trim();
                        if (name.Length > 0 && !Locked.Contains(name))
                            set.Add(name);
                    }
                }
            }
            catch { }
            return set;
        }

        /// <summary>
        /// One collected panel, with the items that passed Collect's filters, in ribbon order.
        /// </summary>
        class PanelEntry
        {
            public RibbonPanel Panel;
            public readonly List<RibbonItem> Items = new List<RibbonItem>();
        }
    }
}
