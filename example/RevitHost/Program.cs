/*
 * Loads the add-in manifest beside the executable, creates the application class it names by
 * reflection, and runs its startup against a fresh UIControlledApplication. It then walks the
 * ribbon that startup built, printing tabs, panels and items with pulldown contents nested, and
 * lists whatever the application type's Failures property yields. With a button name after --run,
 * the named push button's command is created from the button's own assembly and executed on a new
 * document, then pending external events are drained. Shutdown comes last, so any command runs
 * while the application is still started.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    /// <summary>
    /// Does Revit's part and no more: reads AlraDex.addin, creates the application class it names, calls
    /// OnStartup on the stand-in's UIControlledApplication, prints the ribbon and what failed, and with
    /// `--run &lt;button&gt;` runs that button's command on a small document.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string manifest = Path.Combine(AppContext.BaseDirectory, "AlraDex.addin");
            // Only the first AddIn element is used, so a manifest with several entries starts one
            // application; a manifest with none makes First throw.
            XElement addIn = XDocument.Load(manifest).Descendants("AddIn").First();
            string className = (string)addIn.Element("FullClassName");
            string assemblyFile = Path.Combine(AppContext.BaseDirectory, (string)addIn.Element("Assembly"));
            Console.WriteLine("manifest: " + manifest);
            Console.WriteLine("application: " + className + " in " + Path.GetFileName(assemblyFile));

            // Passing true to GetType makes a wrong FullClassName throw here instead of reaching
            // CreateInstance as null.
            var type = System.Reflection.Assembly.LoadFrom(assemblyFile).GetType(className, true);
            var application = (IExternalApplication)Activator.CreateInstance(type);
            var ui = new UIControlledApplication();
            Console.WriteLine("OnStartup: " + application.OnStartup(ui));

            foreach (string tab in ui.GetRibbonTabs())
            {
                Console.WriteLine("tab " + tab);
                foreach (RibbonPanel panel in ui.GetRibbonPanels(tab))
                {
                    Console.WriteLine("  panel " + panel.Title + (panel.Visible ? "" : " (hidden)"));
                    foreach (RibbonItem item in panel.GetItems())
                    {
                        Print(item, "    ");
                    }
                }
            }

            // GetValue(null) reads the property with no target, so it must be static; a type
            // without Failures gives null, which the loop below treats as empty.
            var failures = (System.Collections.IEnumerable)type.GetProperty("Failures")?.GetValue(null);
            foreach (object failure in failures ?? Array.Empty<object>())
            {
                Console.WriteLine("failed: " + failure);
            }

            // Only the word after the first --run is the name; --run as the last argument is
            // ignored.
            int run = Array.IndexOf(args, "--run");
            if (run >= 0 && run + 1 < args.Length)
            {
                RunButton(ui, args[run + 1]);
            }

            Console.WriteLine("OnShutdown: " + application.OnShutdown(ui));
            return 0;
        }

        private static void Print(RibbonItem item, string indent)
        {
            string command = item is PushButton push ? " -> " + push.ClassName : string.Empty;
            // Hyphen-newline is removed before plain newlines become spaces, so "Ex-\nport" prints
            // as "Export" and "Two\nlines" as "Two lines".
            Console.WriteLine(indent + item.GetType().Name + " " + item.Name + " \"" + (item.ItemText ?? string.Empty).Replace("-\n", "").Replace("\n", " ") + "\"" + command);
            if (item is PulldownButton pulldown)
            {
                foreach (RibbonItem inner in pulldown.GetItems())
                {
                    Print(inner, indent + "  ");
                }
            }
        }

        private static void RunButton(UIControlledApplication ui, string name)
        {
            // Pulldowns are flattened one level deep, and the first match in tab, panel and item
            // order wins if names repeat.
            PushButton button = ui.GetRibbonTabs()
                .SelectMany(ui.GetRibbonPanels)
                .SelectMany(p => p.GetItems())
                .SelectMany(i => i is PulldownButton pd ? pd.GetItems() : new[] { i })
                .OfType<PushButton>()
                .FirstOrDefault(b => b.Name == name);
            if (button == null)
            {
                Console.WriteLine("no button named " + name);
                return;
            }

            var document = new Document("Example.rvt");
            var uiApplication = new UIApplication(document);
            string message = string.Empty;
            Result result;
            try
            {
                var command = (IExternalCommand)Activator.CreateInstance(
                    System.Reflection.Assembly.LoadFrom(button.AssemblyName).GetType(button.ClassName, true));
                result = command.Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet());
                // Pending external events run only when Execute returns without throwing.
                ExternalEvent.RunPending(uiApplication);
            }
            catch (Exception ex)
            {
                result = Result.Failed;
                // Constructor failures from Activator.CreateInstance arrive wrapped in
                // TargetInvocationException, so the inner exception is reported when present.
                message = (ex.InnerException ?? ex).GetType().Name + ": " + (ex.InnerException ?? ex).Message;
            }

            Console.WriteLine("run " + name + ": " + result + (string.IsNullOrEmpty(message) ? "" : " — " + message));
        }
    }
}
