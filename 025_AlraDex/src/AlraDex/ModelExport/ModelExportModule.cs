using System.IO;
using System.Reflection;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using AlraDex.ModelExport.Assets;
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
            var panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Выдача", RibbonSection.Models);
            var dllPath = Assembly.GetExecutingAssembly().Location;

            var button = new PushButtonData(
                "ModelExport",
                "Экспорт\nмоделей",
                dllPath,
                typeof(ModelExportCommand).FullName)
            {
                ToolTip = "Пакетная выгрузка моделей: RVT для передачи, NWC, IFC, с очисткой и отчётом"
            };

            if (panel.AddItem(button) is PushButton pButton)
            {
                pButton.AvailabilityClassName = typeof(AlwaysAvailable).FullName;
                try
                {
                    pButton.LargeImage = ModelExportIcon.Create(32);
                    pButton.Image = ModelExportIcon.Create(16);
                }
                catch
                {
                }
            }

            var checkPanel = RibbonHelper.GetOrCreatePanel(app, tabName, "Проверка", RibbonSection.Models);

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

            if (checkPanel.AddItem(reportButton) is PushButton pReportButton)
            {
                try
                {
                    pReportButton.LargeImage = ModelReportIcon.Create(32);
                    pReportButton.Image = ModelReportIcon.Create(16);
                }
                catch
                {
                }
            }
        }
    }
}
