using System.Reflection;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using ChangeTracking;
using Helpers;

namespace AlraDex.ModelHistory
{
    /// <summary>Модуль «История модели».</summary>
    public class ModelHistoryModule : IRibbonModule, ISessionModule
    {
        /// <summary>
        /// Shown as the module name; the ribbon button text and tooltip are set separately in
        /// Register.
        /// </summary>
        public string Name => "История модели";

        public int Order => 240;

        /// <summary>Запускает регистратор при открытии Revit.</summary>
        public void StartSession(UIControlledApplication app)
        {
            // Recording starts with the Revit session, not when the report opens, so changes are
            // captured even if the report is never shown.
            HistoryRecorder.Instance.Attach(app);
        }

        /// <summary>Закрывает регистратор при выходе из Revit.</summary>
        public void StopSession()
        {
            HistoryRecorder.Instance.Flush();
        }

        public void Register(UIControlledApplication app, string tabName)
        {
            var panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Проверка", RibbonSection.Bim);
            // The button loads the command from this same assembly, so its file path is passed
            // along with the class name.
            var asm = Assembly.GetExecutingAssembly().Location;

            // The class name string must match the command type's full name exactly. Revit
            // resolves it only when the button is clicked.
            var data = new PushButtonData("ModelHistory", "История\nмодели", asm,
                "AlraDex.ModelHistory.Commands.HistoryCommand")
            {
                ToolTip = "Кто, когда и что менял в модели",
                LongDescription = "Изменения пишутся в вашу базу, внутреннюю или внешнюю, адрес задаётся в настройках. Отчёт фильтруется по периоду, действию, пользователю, категории и номеру элемента; из отчёта элемент можно показать или изолировать."
            };

            if (panel.AddItem(data) is PushButton button)
            {
                // If drawing the icon fails, it is ignored, so the button stays on the panel
                // without an image.
                try
                {
                    SetIcons(button);
                }
                catch
                {
                }
            }
        }

        // Apart from Register, so that an imaging library that cannot be loaded fails inside the
        // try above rather than when Register itself is compiled.
        private static void SetIcons(PushButton button)
        {
            button.LargeImage = HistoryIcon.CreateIcon(32);
            button.Image = HistoryIcon.CreateIcon(16);
        }
    }
}
