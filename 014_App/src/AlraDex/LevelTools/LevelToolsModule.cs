/*
 * Puts two buttons on the "Правка" ribbon panel, one for splitting elements by level and one for
 * writing the floor and section into a parameter. Register gets or creates the panel and passes
 * each button's text, command class and tool kind to Add. Add builds the button and then sets its
 * icons through SetIcons, which draws both sizes from the same tool value. If the icons fail, the
 * button stays on the ribbon without them.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using AlraDex.LevelTools.ViewModels;
using App.Cells;
using LevelTool = App.Cells.CellFillMode;

namespace AlraDex.LevelTools
{
    /// <summary>
    /// Модуль «Этажи»: разделение по уровням и запись этажа и секции в параметр.
    /// </summary>
    public class LevelToolsModule : IRibbonModule
    {
        public string Name => "Этажи";
        public int Order => 160;

        public void Register(UIControlledApplication app, string tabName)
        {
            var panel = app.GetOrCreatePanel(tabName, "Правка", RibbonSection.Bim);
            // Each PushButtonData needs the path of an assembly plus a full class name, so both
            // commands are loaded from the same DLL as this module.
            string asmPath = Assembly.GetExecutingAssembly().Location;

            // The LevelTool value passed here only chooses which icon IconDrawer paints for the
            // button.
            Add(panel, asmPath, "LevelSplit", "Разделить\nпо этажам", "AlraDex.LevelTools.Commands.LevelSplitCommand",
                LevelTool.Split, "Разрезать стены и колонны по границам уровней",
                "Режет выделенные стены и колонны по границам уровней: каждый кусок получает " +
                "свои низ и верх. Тип, параметры экземпляра, рабочий набор и стадия сохраняются. " +
                "Стены с проёмами пропускаются: окна и двери принадлежат стене и были бы удалены " +
                "вместе с ней. Сколько элементов подойдёт, видно в окне до запуска.");

            Add(panel, asmPath, "LevelParam", "Этаж\nв параметр", "AlraDex.LevelTools.Commands.LevelParamCommand",
                LevelTool.Fill, "Записать этаж и секцию в текстовый параметр",
                "Записывает этаж и секцию в текстовый параметр экземпляра: колонки «Этаж» у Revit нет, " +
                "а уровень в спецификацию попадает не у всех категорий. Этаж определяется по привязке " +
                "к уровню, затем по параметрам уровня, а при их отсутствии, по ближайшему уровню снизу от " +
                "центра габарита. Секция берётся из областей видимости. Обрабатывается вся модель или только выделенное.");
        }

        private static void Add(RibbonPanel panel, string asmPath, string name, string text, string command,
            LevelTool tool, string tip, string description)
        {
            // Revit requires the name to be unique within the panel, which is why each button gets
            // its own fixed name.
            var data = new PushButtonData(name, text, asmPath, command)
            {
                ToolTip = tip,
                LongDescription = description
            };
            // AddItem returns a general RibbonItem, and icons are only set when the result really
            // is a PushButton.
            if (panel.AddItem(data) is PushButton button)
            {
                // Any exception from drawing or assigning the icons is swallowed, so a missing
                // image leaves a button without an icon instead of stopping registration of the
                // rest of the panel.
                try
                {
                    SetIcons(button, tool);
                }
                catch { }
            }
        }

        // Apart from Add, so that an imaging library that cannot be loaded fails inside the try above
        // rather than when Add itself is compiled.
        private static void SetIcons(PushButton button, LevelTool tool)
        {
            // The 32-pixel image is the large ribbon icon and the 16-pixel one is the small icon,
            // both drawn from the same tool kind.
            button.LargeImage = IconDrawer.CreateIcon(tool, 32);
            button.Image = IconDrawer.CreateIcon(tool, 16);
        }
    }
}
