/*
 * Adds one push button to a ribbon panel for Revit, pointing at a command class in this assembly,
 * and attaches its icons without letting an icon failure stop registration.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using AlraDex.LinkManager.Assets;

namespace AlraDex.LinkManager
{
    public class LinkManagerModule : IRibbonModule
    {
        public string Name { get { return "Менеджер связей"; } }
        public int Order { get { return 210; } }

        public void Register(UIControlledApplication app, string tabName)
        {
            var panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Связи", RibbonSection.Bim);
            // Revit loads the command by its full class name from this path, so the command class
            // must be in this same assembly.
            var asmPath = Assembly.GetExecutingAssembly().Location;

            var data = new PushButtonData(
                "LinkManager", "Менеджер\nсвязей", asmPath,
                "AlraDex.LinkManager.Commands.LinkManagerCommand")
            {
                ToolTip = "Менеджер RVT-связей: просмотр, поиск, выгрузка, перезагрузка, перепись путей, удаление"
            };
            // The `as` cast gives null for any other item type, and then no icons are set.
            var btn = panel.AddItem(data) as PushButton;
            if (btn != null)
            {
                // An exception while making icons is swallowed, which leaves the button without
                // images.
                try
                { SetIcons(btn); }
                catch { }
            }
        }

        // Apart from Register, so that an imaging library that cannot be loaded fails inside the
        // try above rather than when Register itself is compiled.
        private static void SetIcons(PushButton btn)
        {
            btn.LargeImage = LinkManagerIcon.Create(32); btn.Image = LinkManagerIcon.Create(16);
        }
    }
}
