/*
 * Adds one push button to the «Правка» panel of the given ribbon tab, in its BIM section, and
 * gives it icons. The button points at the command through this assembly's file path and the
 * command's full class name, and Revit finds the command through those two strings. The tooltip
 * and long description only inform the user. Icons are set last, and any failure there is
 * swallowed, which leaves a working button without images.
 */
using System.Reflection;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using Autodesk.Revit.UI;

namespace AlraDex.ProjectParams
{
    /// <summary>
    /// 11 Сем. Пакетное добавление общих параметров к категориям.
    /// </summary>
    public class ProjectParamsModule : IRibbonModule
    {
        public string Name { get { return "Параметры в проект"; } }
        public int Order { get { return 130; } }

        public void Register(UIControlledApplication app, string tabName)
        {
            var panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Правка", RibbonSection.Bim);

            var asmPath = Assembly.GetExecutingAssembly().Location;
            // The command class name is a plain string that the compiler does not check, so
            // renaming or moving that class breaks the button without breaking the build.
            var data = new PushButtonData(
                "ProjectParams",
                "Параметры\nв проект",
                asmPath,
                "AlraDex.ProjectParams.Commands.ProjectParamsCommand");
            data.ToolTip = "Пакетное добавление общих параметров к категориям";
            data.LongDescription =
                "Добавляет общие параметры из файла сразу к нескольким категориям. " +
                "Файл общих параметров подменяется только на время чтения и возвращается прежний: " +
                "выбор в настройках Revit не меняется. " +
                "Привязка уже заведённого параметра дополняется отмеченными категориями, а не заменяется. " +
                "Набор «параметры и категории» сохраняется пресетом.";

            var btn = panel.AddItem(data) as PushButton;
            if (btn != null)
            {
                try
                {
                    SetIcons(btn);
                }
                catch { }
            }
        }

        // Apart from Register, so that an imaging library that cannot be loaded fails inside the
        // try above rather than when Register itself is compiled.
        static void SetIcons(PushButton btn)
        {
            btn.LargeImage = Assets.ProjectParamsIcon.Create(32);
            btn.Image = Assets.ProjectParamsIcon.Create(16);
        }
    }
}
