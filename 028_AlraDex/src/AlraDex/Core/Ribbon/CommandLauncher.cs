using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using Batching;

namespace AlraDex.Core.Ribbon
{
    /// <summary>
    /// Runs one of the AlraDex ribbon buttons on behalf of a caller that cannot point at the
    /// ribbon.
    /// </summary>
    /// <remarks>
    /// Three ways, in order:
    /// 1. build the button's <see cref="ExternalCommandData"/> and call its
    ///    <see cref="IExternalCommand.Execute"/> through the button's own class;
    /// 2. post its command id;
    /// 3. say what is wrong.
    /// </remarks>
    public static class CommandLauncher
    {
        public static string Launch(UIApplication app, CommandEntry entry, ExternalCommandData data = null)
        {
            if (entry == null) return "Команда не выбрана.";
            if (app == null) return "Revit не отдал приложение: повторите запуск.";

            // Availability is checked before either path, so a refused command is neither called
            // nor posted.
            string unavailable = Unavailable(app, entry);
            if (unavailable != null)
            {
                Note(entry, "недоступна", unavailable);
                return unavailable;
            }

            // Data from the caller is reused, but its Application is always replaced with app.
            data = data ?? NewData(app);
            if (data != null)
            {
                data.Application = app;
                // Once data exists, the class call's outcome is final. PostCommand is not tried
                // even when Run fails.
                string message = CommandCatalog.Run(entry, data, new ElementSet());
                Note(entry, "вызов класса", message);
                return message;
            }

            // Posting is reached only when NewData could not build the command data.
            RevitCommandId id = CommandId(entry);
            if (id != null)
            {
                try
                {
                    // When posting is refused or throws, the code falls through to the generic
                    // reason; a throw is logged as well.
                    if (app.CanPostCommand(id))
                    {
                        app.PostCommand(id);
                        Note(entry, "PostCommand", null);
                        return null;
                    }
                }
                catch (Exception e) { Note(entry, "PostCommand", e.Message); }
            }

            string reason = "Команду «" + entry.Title + "» не удалось запустить из поиска. "
                            + "Нажмите её кнопку на ленте.";
            Note(entry, "нет пути", reason);
            return reason;
        }

        private static void Note(CommandEntry entry, string how, string problem)
        {
            Diagnostics.Line("поиск на ленте: «" + entry.Title + "», " + how + ": "
                            + (problem == null ? "запущена" : "отказ: " + problem));
        }

        /// <summary>
        /// Checks the button's own IExternalCommandAvailability before the command is called
        /// directly. Returns null when the command may run, a reason otherwise.
        /// </summary>
        internal static string Unavailable(UIApplication app, CommandEntry entry)
        {
            bool noDocument = NoDocument(app);
            string reason = "Команда «" + entry.Title + "» работает с открытой моделью. Откройте модель и повторите.";
            // Without an availability class, the only requirement is an open document.
            if (string.IsNullOrEmpty(entry.Availability))
                return noDocument ? reason : null;
            try
            {
                Type type = FindType(entry.Availability, entry.AssemblyName);
                IExternalCommandAvailability availability = type != null
                    ? Activator.CreateInstance(type) as IExternalCommandAvailability
                    : null;
                // An availability class that cannot be found or created counts as available, and
                // so does any exception in the catch.
                if (availability == null) return null;
                bool available = availability.IsCommandAvailable(app, SelectedCategories(app));
                if (available) return null;
                // With no document open, the open-model reason is reported instead of the
                // greyed-out one.
                return noDocument ? reason
                    : "Команда «" + entry.Title + "» сейчас недоступна, её кнопка на ленте тоже погашена.";
            }
            catch { return null; }
        }

        /// <summary>
        /// The availability class: <c>GetType(name, false)</c> over the loaded assemblies, one
        /// <c>LoadFrom</c> of the button's assembly path when none carries it.
        /// </summary>
        private static Type FindType(string name, string assemblyPath)
        {
            // Loaded assemblies are searched in load order and the first match wins. The button's
            // path is loaded only when none of them carries the type.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    if (assembly.IsDynamic) continue;
                    Type type = assembly.GetType(name, false);
                    if (type != null) return type;
                }
                catch { }
            }
            try
            {
                return string.IsNullOrEmpty(assemblyPath) ? null
                    : Assembly.LoadFrom(assemblyPath).GetType(name, false);
            }
            catch { return null; }
        }

        /// <summary>
        /// The selected elements' categories, deduped — what
        /// <see cref="IExternalCommandAvailability.IsCommandAvailable"/> is handed. A selection
        /// that cannot be read is empty, never absent.
        /// </summary>
        private static CategorySet SelectedCategories(UIApplication app)
        {
            CategorySet categories = new CategorySet();
            try
            {
                UIDocument uiDoc = app.ActiveUIDocument;
                if (uiDoc == null) return categories;
                foreach (ElementId id in uiDoc.Selection.GetElementIds())
                {
                    Element element = uiDoc.Document.GetElement(id);
                    Category category = element == null ? null : element.Category;
                    // Contains keeps each category once. Missing elements and elements without a
                    // category are skipped.
                    if (category != null && !categories.Contains(category))
                        categories.Insert(category);
                }
            }
            catch { }
            return categories;
        }

        /// <summary>
        /// The command id of the button, looked up from the Ribbon model's identifier or from
        /// CustomCtrl_%CustomCtrl_%AlraDex%&lt;panel&gt;%&lt;button&gt;.
        /// </summary>
        private static RevitCommandId CommandId(CommandEntry entry)
        {
            string button = entry.ButtonName;
            if (string.IsNullOrEmpty(button)) return null;

            List<string> candidates = new List<string>();
            // First the identifier the Ribbon model itself holds.
            string modelId = AdRibbon.IdOf(AdRibbon.FindItem("AlraDex", entry.PanelName, button));
            if (!string.IsNullOrEmpty(modelId)) candidates.Add(modelId);
            // Then the string built from the panel and button names.
            if (!string.IsNullOrEmpty(entry.PanelName))
                candidates.Add("CustomCtrl_%CustomCtrl_%AlraDex%" + entry.PanelName + "%" + button);

            foreach (string id in candidates)
            {
                try
                {
                    // A null or throwing lookup moves on to the next candidate.
                    RevitCommandId command = RevitCommandId.LookupCommandId(id);
                    if (command != null) return command;
                }
                catch { }
            }
            return null;
        }

        private static bool NoDocument(UIApplication app)
        {
            // A throw counts as a document being present, so the availability check still runs.
            try { return app.ActiveUIDocument == null; }
            catch { return false; }
        }

        /// <summary>Command data for a button that builds its own: Application, empty journal, View.</summary>
        private static ExternalCommandData NewData(UIApplication app)
        {
            try
            {
                // The nonPublic flag lets Activator use a non-public constructor. Any failure here
                // returns null and sends Launch to PostCommand.
                ExternalCommandData data = (ExternalCommandData)Activator.CreateInstance(typeof(ExternalCommandData), true);
                data.Application = app;
                // The journal is an empty dictionary rather than null.
                data.JournalData = new Dictionary<string, string>();
                try { data.View = app.ActiveUIDocument?.ActiveView; } catch { }
                return data;
            }
            catch (Exception e)
            {
                Diagnostics.Line("поиск на ленте: данные команды не собрались: " + e.Message);
                return null;
            }
        }
    }
}
