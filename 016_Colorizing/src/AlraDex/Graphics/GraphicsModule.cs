/*
 * Registers the «Графика» ribbon group by adding three push buttons to the «Виды» panel: colorize,
 * select by filter and hatch. Each button is bound by full type name to a command class in the
 * same assembly. Name and Order give the group's label and the sort key used when IRibbonModule
 * instances are arranged. Add fills the button data, adds the button to the panel and then tries
 * to attach icons; an exception while building icons leaves the button without images but does not
 * stop registration.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using Autodesk.Revit.UI;
using AlraDex.Graphics.Assets;
using AlraDex.Graphics.ViewModels;
using AlraDex.Graphics.Views;

namespace AlraDex.Graphics
{
    /// <summary>
    /// Группа «Графика»: взаимодействие с видами.
    /// </summary>
    public class GraphicsModule : IRibbonModule
    {
        public string Name { get { return "Графика"; } }
        /// <summary>
        /// A fixed constant; modules are placed relative to each other by comparing this value.
        /// </summary>
        public int Order { get { return 70; } }

        public void Register(UIControlledApplication app, string tabName)
        {
            RibbonPanel viewsPanel = RibbonHelper.GetOrCreatePanel(app, tabName, "Виды", RibbonSection.Common);
            // The path of this DLL goes into every PushButtonData, so Revit loads each command
            // class from the same file that registered it.
            string asmPath = Assembly.GetExecutingAssembly().Location;

            Add(viewsPanel, asmPath, GraphicsTool.Colorize, "Раскраска", "Раскрасить элементы по значению параметра",
                "Красит элементы категории на активном виде по значению параметра: у каждого значения свой цвет, " +
                "рядом легенда с числом элементов и кнопкой выделения. Это переопределения графики вида, модель " +
                "не меняется. «Сбросить» возвращает вид как был.", "ColorizeCommand");

            // The \n splits the label over two lines on the large button.
            Add(viewsPanel, asmPath, GraphicsTool.Select, "Выбор по\nфильтру", "Выделить элементы, у которых параметр удовлетворяет условию",
                "Выделяет в модели элементы категории по условию на параметр: равно, содержит, начинается с, " +
                "заполнено, не заполнено, больше, меньше. Искать можно на активном виде или во всей модели.",
                "SelectByFilterCommand");

            Add(viewsPanel, asmPath, GraphicsTool.Hatch, "Штриховка", "Заштриховать помещения на активном виде",
                "Создаёт заполненную область по контуру каждого выделенного помещения. Это Аннотация вида: живёт " +
                "только на текущем плане и ничего не меняет в модели, ровно то, чего ждут от штриховки зоны на " +
                "конкретном листе. Контур берётся по внутренней грани стен. Тип заполненной области выбирается в окне.",
                "HatchCommand");
        }

        private static void Add(RibbonPanel panel, string asmPath, GraphicsTool tool, string text, string toolTip, string description, string command)
        {
            // The internal button name is "Graphics" plus the enum name, for example
            // GraphicsTool.Hatch gives "GraphicsHatch". Revit rejects duplicate names within a
            // panel, so each tool value must be passed only once. The class name, for example
            // "AlraDex.Graphics.HatchCommand", must match an existing command type.
            PushButtonData data = new PushButtonData(
                "Graphics" + tool.ToString(), text, asmPath, "AlraDex.Graphics." + command);
            data.ToolTip = toolTip;
            data.LongDescription = description;

            // AddItem returns a RibbonItem. The as cast yields null for any other kind, and icons
            // are then skipped.
            PushButton button = panel.AddItem(data) as PushButton;
            if (button != null)
            {
                // An empty catch means a failing icon only costs the picture; the button itself is
                // already on the panel.
                try
                {
                    SetIcons(button, tool);
                }
                catch { }
            }
        }

        // Apart from Add, so that an imaging library that cannot be loaded fails inside the try
        // above rather than when Add itself is compiled.
        private static void SetIcons(PushButton button, GraphicsTool tool)
        {
            // The 32-pixel image is shown on large buttons and the 16-pixel one on small buttons
            // and in menus.
            button.LargeImage = GraphicsIcons.Create(tool, 32);
            button.Image = GraphicsIcons.Create(tool, 16);
        }
    }
}
