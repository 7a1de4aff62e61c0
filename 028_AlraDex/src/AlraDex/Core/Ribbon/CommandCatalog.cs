/*
 * Builds a searchable list of the push buttons that a ribbon tab holds, and runs a chosen one
 * through its own command class. Collect clears the one static list and refills it from the tab's
 * panels, including push buttons nested in pulldowns, then sorts it by title. All, Find and
 * Retheme all work on that same list, so they see nothing until Collect has run. Run reuses or
 * loads the button's assembly, creates the command and turns any failure into a message string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Batching;

namespace AlraDex.Core.Ribbon
{
    /// <summary>
    /// One button of the AlraDex tab — the grain of the command search.
    /// </summary>
    public sealed class CommandEntry
    {
        public string Title;
        public string Panel;
        public RibbonSection Section;
        public string Hint;
        public string Description;
        public string PanelName;
        public System.Windows.Media.ImageSource Image;
        public System.Windows.Media.ImageSource LargeImage;
        public string ButtonName;
        public string ClassName;
        public string AssemblyName;
        public string Availability;
        /// <summary>
        /// Lowercased text joining title, panel title, section title, hint and description with
        /// spaces; it is built once, in Take.
        /// </summary>
        public string Haystack;

        /// <summary>
        /// True when <c>RibbonVisibility</c> has the button hidden now.
        /// </summary>
        public bool Hidden
        {
            // Asked live on every read rather than stored at collection, so it follows later
            // visibility changes.
            get { return !RibbonVisibility.IsVisibleNow(ButtonName); }
        }

        public override string ToString()
        {
            return Title ?? string.Empty;
        }
    }

    /// <summary>
    /// The buttons the AlraDex tab actually holds: collected from
    /// <see cref="UIControlledApplication.GetRibbonPanels(string)"/>.
    /// </summary>
    public static class CommandCatalog
    {
        /// <summary>
        /// All hands out this list itself, not a copy, so a later Collect changes what earlier
        /// callers hold.
        /// </summary>
        private static readonly List<CommandEntry> Items = new List<CommandEntry>();

        public static IReadOnlyList<CommandEntry> All
        {
            get { return Items; }
        }

        public static List<CommandEntry> Find(string query)
        {
            return CommandMatch.Find(Items, query);
        }

        public static void Collect(UIControlledApplication app, string tabName)
        {
            // Clearing comes first, so a null app or a failing GetRibbonPanels leaves the catalog
            // empty rather than stale.
            Items.Clear();
            if (app == null) return;
            List<RibbonPanel> panels;
            try { panels = app.GetRibbonPanels(tabName).ToList(); }
            catch { return; }

            foreach (RibbonPanel panel in panels)
            {
                RibbonSection section = RibbonLayout.SectionOf(panel);
                string panelName = RibbonHelper.GetPanelTitle(panel);
                string panelInner;
                // PanelName keeps the panel's internal name; if reading it throws, the displayed
                // title is used instead.
                try { panelInner = panel.Name; }
                catch { panelInner = panelName; }
                foreach (RibbonItem item in Safe(panel))
                {
                    // Items that are not push buttons, pulldowns included, reach Take as null and
                    // are skipped there; a pulldown's own push buttons are then taken one by one.
                    Take(item as PushButton, panelName, panelInner, section);
                    PulldownButton pulldown = item as PulldownButton;
                    if (pulldown == null) continue;
                    foreach (PushButton child in Safe(pulldown)) Take(child, panelName, panelInner, section);
                }
            }
            Items.Sort(delegate(CommandEntry a, CommandEntry b)
            {
                // Ordered by the current culture, so the order can differ with the interface
                // language.
                return string.Compare(a.Title, b.Title, StringComparison.CurrentCulture);
            });
        }

        /// <summary>
        /// Re-tones the stored images for the current theme.
        /// </summary>
        internal static void Retheme()
        {
            foreach (CommandEntry entry in Items)
            {
                // Images are replaced in place, so a second Retheme themes the already themed
                // images.
                entry.Image = RibbonIcons.Themed(entry.Image);
                entry.LargeImage = RibbonIcons.Themed(entry.LargeImage);
            }
        }

        private static IEnumerable<RibbonItem> Safe(RibbonPanel panel)
        {
            // A panel whose items cannot be read adds nothing instead of ending the whole
            // collection.
            try { return panel.GetItems(); }
            catch { return Enumerable.Empty<RibbonItem>(); }
        }

        private static IEnumerable<PushButton> Safe(PulldownButton pulldown)
        {
            try { return pulldown.GetItems().OfType<PushButton>(); }
            catch { return Enumerable.Empty<PushButton>(); }
        }

        private static void Take(PushButton button, string panelName, string panelInner,
            RibbonSection section)
        {
            if (button == null) return;
            try
            {
                // Buttons without a command class are dropped, since Run needs ClassName.
                if (string.IsNullOrEmpty(button.ClassName)) return;
                // The account button is left out of the catalog.
                if (button.Name == "AlraDexAccountQuick") return;
                // Falls back to the internal name when ItemText is null; a title that is empty
                // after OneLine drops the button.
                string title = RibbonText.OneLine(button.ItemText ?? button.Name);
                if (title.Length == 0) return;
                string hint = RibbonText.OneLine(button.ToolTip ?? string.Empty);
                string description;
                try { description = button.LongDescription ?? string.Empty; }
                catch { description = string.Empty; }

                CommandEntry entry = new CommandEntry
                {
                    Title = title,
                    Panel = panelName,
                    PanelName = panelInner,
                    Section = section,
                    Hint = hint,
                    Description = description,
                    ButtonName = button.Name,
                    ClassName = button.ClassName,
                    AssemblyName = button.AssemblyName
                };
                // The availability class is optional; if reading it throws, the entry keeps null.
                try { entry.Availability = button.AvailabilityClassName; }
                catch { }
                try { TakeImages(entry, button); }
                catch { }
                SectionInfo info = SectionInfo.Get(section);
                // Example: title "Walls", panel "Model", section title "Build", empty hint and
                // description give "walls model build  ", with two trailing spaces.
                entry.Haystack = (title + " " + panelName + " " + (info != null ? info.Title : string.Empty)
                                  + " " + hint + " " + description).ToLowerInvariant();
                // Any exception while building the entry drops that button silently.
                Items.Add(entry);
            }
            catch { }
        }

        // Apart from Take, so that an imaging library that cannot be loaded fails inside Take's try
        // and the entry stays in the catalog without its images.
        private static void TakeImages(CommandEntry entry, PushButton button)
        {
            entry.Image = button.Image;
            entry.LargeImage = button.LargeImage;
        }

        /// <summary>
        /// Runs the button through its own command class. Returns null on success, a reason
        /// on failure — the caller decides how loudly to say it.
        /// </summary>
        public static string Run(CommandEntry entry, ExternalCommandData commandData, ElementSet elements)
        {
            if (entry == null) return "Команда не выбрана.";
            try
            {
                // Reuses an already loaded assembly whose Location equals AssemblyName, ignoring
                // case; only when none matches is the path loaded.
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => Same(a, entry.AssemblyName)) ?? Assembly.LoadFrom(entry.AssemblyName);

                Type type = assembly.GetType(entry.ClassName);
                if (type == null) return "В сборке модуля не найден класс команды: " + entry.ClassName;
                IExternalCommand command = Activator.CreateInstance(type) as IExternalCommand;
                if (command == null) return "Класс " + entry.ClassName + " не является командой Revit.";

                string message = string.Empty;
                Result result = command.Execute(commandData, ref message, elements);
                // Only a Failed result with a non-blank message returns text; Succeeded,
                // Cancelled, or Failed with a blank message all return null, the success value.
                return result == Result.Failed && !string.IsNullOrWhiteSpace(message) ? message : null;
            }
            catch (Exception e)
            {
                // Exceptions from loading, creating or executing the command all become a reason
                // through RevitErrors.Explain.
                return RevitErrors.Explain(e);
            }
        }

        private static bool Same(Assembly assembly, string path)
        {
            try
            {
                // Dynamic assemblies are passed over before Location is read, and a Location that
                // throws counts as no match.
                if (assembly.IsDynamic || string.IsNullOrEmpty(path)) return false;
                return string.Equals(assembly.Location, path, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
