/*
 * Adds an openings panel to a Revit ribbon tab and fills it with four push buttons. Each button
 * points at a command class in this same assembly, found through the path of the executing
 * assembly. Register builds the first button inline and the other three through Add. Both routes
 * set icons through SetIcons inside a try, so a missing icon leaves a working button without an
 * image.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;

namespace AlraDex.Openings
{
    /// <summary>
    /// Регистрирует панель в Ribbon Revit.
    /// </summary>
    public class OpeningsModule : IRibbonModule
    {
        public string Name { get { return "Задание на отверстия"; } }
        public int Order { get { return 280; } }

        /// <summary>
        /// The panel is fetched or created under the Ios section first, because every button below
        /// is added to it.
        /// </summary>
        public void Register(UIControlledApplication app, string tabName)
        {
            RibbonPanel panel = RibbonHelper.GetOrCreatePanel(app, tabName,
                "Отверстия", RibbonSection.Ios);

            // Each PushButtonData pairs this path with a full class name string, so renaming or
            // moving a command class means updating the matching string here.
            string asmPath = Assembly.GetExecutingAssembly().Location;

            var button = new PushButtonData(
                "Openings",
                "Задание на\nотверстия",
                asmPath,
                "AlraDex.Openings.Commands.OpeningsCommand");
            button.ToolTip = "Кубики-задания там, где сети пересекают конструкции";
            button.LongDescription =
                "Находит пересечения трасс с конструкциями, в том числе из связей, " +
                "и ставит кубики-задания. Кубик ничего не режет: это заготовка для " +
                "согласования с конструктором. Размер берётся от трассы плюс запас, " +
                "глубина: по толщине конструкции вдоль трассы. " +
                "Семейство собирается по docs/OPENINGS-FAMILY.md.";

            // AddItem returns a general ribbon item; if the cast to PushButton yields null, icons
            // are simply skipped.
            PushButton item = panel.AddItem(button) as PushButton;
            if (item != null)
            {
                // Any exception from SetIcons is swallowed here, so one failed icon cannot abort
                // registering the buttons that follow.
                try
                { 
                    SetIcons(item);
                }
                catch 
                { 
                    // icon unavailable, ribbon button still works
                }
            }

            // Buttons appear on the panel in the order they are added: merge, then copy approved,
            // then cut.
            Add(panel, asmPath, "OpeningsMerge", "Объединить\nкубики",
                "AlraDex.Openings.Commands.MergeOpeningsCommand",
                "Слить кубики, стоящие вплотную, в один проём",
                "Несколько труб рядом считаются одним проёмом, а не пятью. " +
                "Объединяются только кубики в одной конструкции; согласованные не трогаются. " +
                "Расстояние соседства задаётся в окне со схемой, там же видно, сколько кубиков сольётся. " +
                "Работает по выделению, а если ничего не выделено, по всей модели.");

            Add(panel, asmPath, "OpeningsCopy", "Перенести\nсогласованные",
                "AlraDex.Openings.Commands.CopyApprovedCommand",
                "Перенести согласованные задания в модель конструкций",
                "Проём и конструкция должны жить в одном документе, поэтому согласованные кубики " +
                "сначала переносятся к конструктору. Несогласованные не переносятся, " +
                "уже перенесённые пропускаются по ключу.");

            Add(panel, asmPath, "OpeningsCut", "Вырезать\nпроёмы",
                "AlraDex.Openings.Commands.CutOpeningsCommand",
                "Превратить согласованные кубики в настоящие проёмы",
                "Выполняется в модели конструкций, где кубики уже перенесены. " +
                "Режутся только задания со статусом «Согласовано».");
        }

        /// <summary>
        /// Repeats the first button's steps for a given name, caption, command class, tooltip and
        /// long description, including the guarded icon setup.
        /// </summary>
        private static void Add(RibbonPanel panel, string asmPath,
            string name, string text, string command, string toolTip, string description)
        {
            var data = new PushButtonData(name, text, asmPath, command);
            data.ToolTip = toolTip;
            data.LongDescription = description;

            PushButton item = panel.AddItem(data) as PushButton;
            if (item != null)
            {
                try
                { 
                    SetIcons(item);
                }
                catch 
                { 
                    // icon unavailable, ribbon button still works
                }
            }
        }

        // Apart from Register and Add, so that an imaging library that cannot be loaded fails
        // inside their try rather than when they are compiled.
        private static void SetIcons(PushButton item)
        {
            // Large and small images come from the same generator at 32 and 16 pixels.
            item.LargeImage = Imaging.ToolIcons.CreateIcon(32);
            item.Image = Imaging.ToolIcons.CreateIcon(16);
        }
    }
}
