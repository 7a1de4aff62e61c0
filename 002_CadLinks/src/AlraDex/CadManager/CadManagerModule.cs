/*
 * Adds one push button, "CAD Менеджер", to the "Связи" panel of the given ribbon tab. The button
 * runs a command class that Revit loads by name from this same assembly file. Icons at 32 and 16
 * pixels are attached after the button exists, and any failure while building them is swallowed.
 */
using Autodesk.Revit.UI;
using System.IO;
using System.Reflection;
using AlraDex.Core;
using AlraDex.Core.Ribbon;

namespace AlraDex.CadManager
{
    public class CadManagerModule : IRibbonModule
    {
        public string Name => "CAD Менеджер";
        public int Order => 200;

        public void Register(UIControlledApplication app, string tabName)
        {
            RibbonPanel panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Связи", RibbonSection.Bim);

            // Revit loads the command from this file path using the full type name given below, so
            // that string must match the command class exactly.
            string assemblyPath = Assembly.GetExecutingAssembly().Location;
            PushButtonData btnData = new PushButtonData(
                "CadManager",
                "CAD\nМенеджер",
                assemblyPath,
                "AlraDex.CadManager.Commands.CadManagerCommand");
            btnData.ToolTip = "Менеджер CAD-связей и импортов: просмотр, поиск, показ, перезагрузка, удаление";

            // The cast yields null if AddItem returns something other than a PushButton, and then
            // icons are skipped.
            PushButton btn = panel.AddItem(btnData) as PushButton;
            if (btn != null)
            {
                // If icon creation fails, the button stays registered without images and Register
                // still completes.
                try
                {
                    SetIcons(btn);
                }
                catch
                {
                }
            }
        }

        // Apart from Register, so that an imaging library that cannot be loaded fails inside the
        // try above rather than when Register itself is compiled.
        private static void SetIcons(PushButton btn)
        {
            btn.LargeImage = Assets.CadManagerIcon.Create(32);
            btn.Image = Assets.CadManagerIcon.Create(16);
        }
    }
}
