/*
 * Adds two push buttons to the add-in's ribbon tab: one for batch model export on one panel and
 * one for checking the open model on another. Both point at command classes in this assembly by
 * full type name. Register gets or creates each panel, adds the button, then sets its images
 * through a separate helper inside an empty catch, so a failure to build icons leaves the buttons
 * in place without images.
 */
using System.IO;
using System.Reflection;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using AlraDex.ModelExport.Commands;

namespace AlraDex.ModelExport
{
    /// <summary>
    /// Модуль ленты: кнопка пакетной выгрузки моделей на панели «Выдача»
    /// и кнопка проверки открытой модели на панели «Проверка».
    /// </summary>
    public class ModelExportModule : IRibbonModule
    {
        public string Name => "Экспорт моделей";
        public int Order => 20;

        public void Register(UIControlledApplication app, string tabName)
        {
            var panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Выдача", RibbonSection.Common);
            // Both buttons use this assembly's path, so their command types must live in the same
            // assembly as this module.
            var dllPath = Assembly.GetExecutingAssembly().Location;

            var button = new PushButtonData(
                "ModelExport",
                "Экспорт\nмоделей",
                dllPath,
                typeof(ModelExportCommand).FullName)
            {
                ToolTip = "Пакетная выгрузка моделей: RVT для передачи, NWC, IFC, с очисткой и отчётом"
            };

            // Availability and icons are applied only when AddItem returns a PushButton; any other
            // result skips them.
            if (panel.AddItem(button) is PushButton pButton)
            {
                // The availability class is given by full type name, so Revit asks AlwaysAvailable
                // whether the export button is enabled instead of using its default rule.
                pButton.AvailabilityClassName = typeof(Commands.AlwaysAvailable).FullName;
                try
                {
                    SetExportIcons(pButton);
                }
                catch
                {
                }
            }

            // The check button belongs to another panel in another section, so GetOrCreatePanel is
            // called again instead of reusing the export panel.
            var checkPanel = RibbonHelper.GetOrCreatePanel(app, tabName, "Проверка", RibbonSection.Bim);

            var reportButton = new PushButtonData(
                "ModelReport",
                "Проверка\nмодели",
                dllPath,
                typeof(ModelReportCommand).FullName)
            {
                ToolTip = "Проверить открытую модель: координаты, размеры файла и семейств, заполнение параметров по матрице",
                LongDescription =
                    "Настройки те же, что у отчёта пакетной выгрузки: что проверено здесь, то будет проверено и при выдаче."
            };

            // No availability class is set here, so this button follows Revit's default
            // enablement.
            if (checkPanel.AddItem(reportButton) is PushButton pReportButton)
            {
                try
                {
                    SetReportIcons(pReportButton);
                }
                catch
                {
                }
            }
        }

        // Apart from Register, so that an imaging library that cannot be loaded fails inside the
        // try above and the buttons stay on the ribbon without images.
        private static void SetExportIcons(PushButton button)
        {
            button.LargeImage = App.IconFactory.CreateIcon(32);
            button.Image = App.IconFactory.CreateIcon(16);
        }

        private static void SetReportIcons(PushButton button)
        {
            button.LargeImage = App.DocumentIcon.RenderIcon(32);
            button.Image = App.DocumentIcon.RenderIcon(16);
        }
    }
}
