using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using Export.Core;
using System.Reflection;

namespace AlraDex.SheetExport
{
    public class SheetExportModule : IRibbonModule
    {
        public string Name => "Экспорт листов";
        public int Order => 10;

        public void Register(UIControlledApplication app, string tabName)
        {
            var panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Экспорт", RibbonSection.Common);
            // The button's command class is loaded from this assembly's path, so the class name
            // string must match the command's full type name.
            var asm = Assembly.GetExecutingAssembly().Location;

            var data = new PushButtonData(
                "ExportSheets",
                "Экспорт\nлистов",
                asm,
                "AlraDex.SheetExport.Commands.ExportSheetsCommand")
            {
                ToolTip = "Пакетный экспорт выбранных листов в PDF/DWG/DXF"
            };

            var btn = panel.AddItem(data) as PushButton;
            if (btn != null)
            {
                // A failed icon load leaves the button without images rather than breaking
                // registration.
                try
                {
                    SetIcons(btn);
                }
                catch { /* иконка не обязательна */ }
            }
        }

        // Apart from Register, so that an imaging library that cannot be loaded fails inside the
        // try above rather than when Register itself is compiled.
        private static void SetIcons(PushButton btn)
        {
            btn.LargeImage = ThumbnailFactory.CreateIcon(32);
            btn.Image = ThumbnailFactory.CreateIcon(16);
        }
    }
}
