using System.IO;
using System.Reflection;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;

namespace AlraDex.BatchRename
{
    /// <summary>
    /// Ribbon module: registers the BatchRename button on the «Правка» panel.
    /// </summary>
    public class BatchRenameModule : IRibbonModule
    {
        public string Name => "Переименование";
        public int Order => 110;

        public void Register(UIControlledApplication app, string tabName)
        {
            var panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Правка", RibbonSection.Common);

            // PushButtonData needs the path of the assembly that holds the command class, so the
            // button runs this module's own command.
            var asm = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // The class name must match the command's full namespace-qualified name exactly, or
            // Revit cannot load the command when the button is clicked.
            var data = new PushButtonData(
                "BatchRename",
                "Переиме-\nнование",
                asm,
                "AlraDex.BatchRename.Commands.BatchRenameCommand");
            data.ToolTip = "Пакетное переименование: листы, виды, семейства, типоразмеры, уровни, оси и другое";
            data.LongDescription = "Поиск и замена, префикс и суффикс, обрезка краёв, регистр и сквозная нумерация. " +
                "Итог виден в колонке «Станет» до применения; конфликты имён подсвечиваются.";

            var button = panel.AddItem(data) as PushButton;
            if (button != null)
            {
                // Icons are optional; a failure to build them leaves a text-only button instead of
                // stopping the module's registration.
                try
                {
                    SetIcons(button);
                }
                catch { }
            }
        }

        // Apart from Register, so that an imaging library that cannot be loaded fails inside the
        // try above rather than when Register itself is compiled.
        static void SetIcons(PushButton button)
        {
            button.LargeImage = Assets.BatchRenameIcon.Create(32);
            button.Image = Assets.BatchRenameIcon.Create(16);
        }
    }
}
