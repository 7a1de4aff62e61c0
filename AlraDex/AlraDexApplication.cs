using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AlraDex.Core;
using AlraDex.Core.Queue;
using AlraDex.Core.Ribbon;
using AlraDex.Core.Ribbon.Assets;
using AlraDex.Core.Telemetry;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace AlraDex
{
    /// <summary>
    /// The class that Revit starts (AlraDex.addin): builds the "AlraDex" tab, registers every module of
    /// this assembly and starts the shared services that the core expects to be running.
    /// </summary>
    [Regeneration(RegenerationOption.Manual)]
    public class AlraDexApplication : IExternalApplication
    {
        public const string TabName = "AlraDex";

        private static readonly List<string> failures = new List<string>();
        private readonly List<ISessionModule> sessions = new List<ISessionModule>();

        /// <summary>What failed at start, one line each (a module that fails doesn't stop the others).</summary>
        public static IReadOnlyList<string> Failures => failures;

        public Result OnStartup(UIControlledApplication app)
        {
            failures.Clear();
            Step("assembly resolver", () => Common.AssemblyResolver.Install());
            Step("ui guard", () => UiGuard.Install());
            Step("dialog owner", () =>
            {
                TelretiaDialog.DefaultOwnerHandle = () => app.MainWindowHandle;
                TelretiaDialog.DefaultOwner = () => TelretiaWindow.Current;
                TelretiaDialog.DefaultIcon = () => BrandIcon.Create(32);
            });
            Step("theme", () =>
            {
                ThemeManager.EnsureInitialized();
                ThemeManager.ThemeChanged += (s, e) => { CommandCatalog.Retheme(); RibbonVisibility.Retheme(); };
            });
            Step("tab", () => app.CreateRibbonTab(TabName));
            Step("section selector", () => RibbonLayout.CreateSelector(app, TabName));
            Step("work queue", () => RevitQueue.Start(app));

            foreach (var module in Modules())
            {
                Step(module.Name, () => module.Register(app, TabName));
                if (module is ISessionModule session)
                {
                    Step(module.Name + " session", () => session.StartSession(app));
                    sessions.Add(session);
                }
            }

            Step("ribbon buttons", () => RibbonHelper.FlushPendingButtons());
            Step("search box", () => RibbonSearch.Place());
            Step("ribbon layout", () => RibbonLayout.Finish(app, TabName));
            Step("command catalog", () => CommandCatalog.Collect(app, TabName));
            Step("ribbon tweaks", () => RibbonTweaks.Arm(app));
            Step("tab icon", () => TabIcon.Install(app, TabName));
            Step("model watch", () =>
            {
                ModelWatch.Install(app);
                app.ViewActivated += (s, e) => ModelWatch.ViewActivated(e.Document);
            });
            Step("telemetry", () => Telemetry.SessionStarted(
                app.ControlledApplication.VersionNumber, app.ControlledApplication.VersionBuild));
            Step("updater", () => { Common.Updater.ScheduleUpdateCheck(); Common.Updater.StartUpdater(); });
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication app)
        {
            foreach (var session in sessions)
            {
                Step("stop session", () => session.StopSession());
            }
            Step("model watch", () => ModelWatch.Uninstall());
            Step("work queue", () => RevitQueue.Stop());
            Step("telemetry", () => Spool.Stop());
            return Result.Succeeded;
        }

        /// <summary>Every module of this assembly, by Order, then Name; one that can't be created is recorded.</summary>
        internal static List<IRibbonModule> Modules()
        {
            var modules = new List<IRibbonModule>();
            Type[] types;
            try { types = typeof(AlraDexApplication).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex)
            {
                // The types that did load are still searched; the others are recorded.
                types = ex.Types.Where(t => t != null).ToArray();
                failures.AddRange(ex.LoaderExceptions.Select(e => e.Message.Trim()).Distinct());
            }
            foreach (var type in types.Where(t => !t.IsAbstract && !t.IsInterface && typeof(IRibbonModule).IsAssignableFrom(t)))
            {
                try { modules.Add((IRibbonModule)Activator.CreateInstance(type)); }
                catch (Exception ex) { failures.Add(type.Name + ": " + (ex.InnerException ?? ex).Message.Trim()); }
            }
            return modules.OrderBy(m => m.Order).ThenBy(m => m.Name, StringComparer.CurrentCulture).ToList();
        }

        private static void Step(string what, Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                failures.Add(what + ": " + (ex.InnerException ?? ex).GetType().Name + ": " + (ex.InnerException ?? ex).Message.Trim());
            }
        }
    }
}
