/*
 * Registers one ribbon panel with three push buttons: align to an elevation, split by length and
 * rotate about the element's own axis. Each button names a command class in the executing
 * assembly, which runs when the button is clicked. Name and Order are exposed through
 * IRibbonModule. Each button's icon is set after the button is created, and a failure there leaves
 * the button without an icon.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using Layout;
using MepTool = App.Layout.TileOperation;

namespace AlraDex.Mep
{
    public class MepModule : IRibbonModule
    {
        public string Name => "Сети";
        public int Order => 290;

        public void Register(UIControlledApplication app, string tabName)
        {
            // Panel title matches the module name and sits in the section of pipe and duct routes; the helper
            // reuses a panel of that name if one already exists.
            var panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Сети", RibbonSection.Ios);
            // Revit resolves each command string against this assembly file, so the class names
            // passed to Add must match the command types exactly.
            var assemblyPath = Assembly.GetExecutingAssembly().Location;

            Add(panel, assemblyPath, MepTool.Align, "MepAlign", "Выровнять\nпо отметке",
                "AlraDex.Mep.Commands.MepAlignCommand", "Поставить оси выделенных элементов на одну отметку",
                "Ставит оси выделенных элементов на одну отметку; отметку можно взять у первого выделенного. "
                + "Присоединённые фитинги Revit пересчитает сам. Наклонные элементы пропускаются: одной отметки у них нет.");

            Add(panel, assemblyPath, MepTool.Split, "MepSplit", "Разделить\nпо длине",
                "AlraDex.Mep.Commands.MepSplitCommand", "Разрезать трубы и воздуховоды на куски заданной длины",
                "Режет выделенные трубы и воздуховоды на куски заданной длины, по длине хлыста. "
                + "Последний кусок остаётся короче остатка. Лотки и короба пропускаются: Revit их не режет.");

            Add(panel, assemblyPath, MepTool.Rotate, "MepRotate", "Повернуть\nпо оси",
                "AlraDex.Mep.Commands.MepRotateCommand", "Развернуть элементы вокруг их собственной оси",
                "Разворачивает выделенные элементы вокруг их собственной оси: у трубы и воздуховода это их линия, "
                + "у фитинга это вертикаль через точку вставки. Отрицательный угол поворачивает в другую сторону.");
        }

        private static void Add(RibbonPanel panel, string asmPath, MepTool tool, string name, string text,
            string command, string tip, string description)
        {
            var button = new PushButtonData(name, text, asmPath, command)
            {
                ToolTip = tip,
                LongDescription = description
            };
            // AddItem returns a RibbonItem; if the cast to PushButton gives null, the icons are
            // skipped and the button stays.
            var created = panel.AddItem(button) as PushButton;
            if (created != null)
            {
                // An icon failure is swallowed so that it never removes or blocks an already added
                // button.
                try
                {
                    SetIcons(created, tool);
                }
                catch { }
            }
        }

        // Apart from Add, so that an imaging library that cannot be loaded fails inside the try above
        // rather than when Add itself is compiled.
        private static void SetIcons(PushButton created, MepTool tool)
        {
            // The 32 px icon goes to the large image and the 16 px icon to the small one.
            created.LargeImage = CommandIcons.GetToolIcon(tool, 32);
            created.Image = CommandIcons.GetToolIcon(tool, 16);
        }
    }
}
