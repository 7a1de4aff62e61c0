using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;

namespace AlraDex.ScheduleExport
{
    /// <summary>
    /// Инструмент «Спецификации в Excel».
    /// Добавляет кнопку на ленту.
    /// </summary>
    public class ScheduleExportModule : IRibbonModule
    {
        public string Name => "Спецификации в Excel";
        public int Order => 30;

        public void Register(UIControlledApplication app, string tabName)
        {
            var panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Экспорт", RibbonSection.Common);

            // The button loads its command class from this assembly's file, so this path must
            // point to the built DLL that contains the command type named below.
            var asmPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

            // The command class is given by its full type name as a string, so renaming or moving
            // that class breaks the button only when it is clicked.
            var data = new PushButtonData(
                "ScheduleExport",
                "Спецификации\nв Excel",
                asmPath,
                "AlraDex.ScheduleExport.Commands.ScheduleExportCommand")
            {
                ToolTip = "Выгрузка спецификаций проекта в Excel (xlsx) или CSV: наборы, профили, один файл или по отдельности"
            };

            var button = panel.AddItem(data) as PushButton;

            if (button != null)
            {
                // Icon failures are swallowed so that the button stays registered without images.
                try
                {
                    SetIcons(button);
                }
                catch { /* иконка не критична */ }
            }
        }

        // Apart from Register, so that an imaging library that cannot be loaded fails inside the
        // try above rather than when Register itself is compiled.
        private static void SetIcons(PushButton button)
        {
            button.LargeImage = global::ScheduleExport.IconFactory.CreateIcon(32);
            button.Image = global::ScheduleExport.IconFactory.CreateIcon(16);
        }
    }
}
