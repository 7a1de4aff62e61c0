using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using AlraDex.SheetExport.Assets;
using System.Reflection;

namespace AlraDex.SheetExport
{
    public class SheetExportModule : IRibbonModule
    {
        public string Name => "Экспорт листов";
        public int Order => 10;

        public void Register(UIControlledApplication app, string tabName)
        {
            var panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Экспорт", RibbonSection.Left);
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
                    btn.LargeImage = BatchPrintIcon.Create(32);
                    btn.Image = BatchPrintIcon.Create(16);
                }
                catch { /* иконка не обязательна */ }
            }
        }
    }
}
