/*
 * Adds one push button for the system schemes tool to the ribbon, on a panel that RibbonHelper
 * finds or creates under the given tab. The button runs a command class named by its full type
 * name from this assembly. Its 32- and 16-pixel icons are set afterwards inside a try, so if
 * building the icons fails the button stays on the ribbon without pictures.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using AlraDex.SystemSchemes.Assets;

namespace AlraDex.SystemSchemes
{
    public class SystemSchemesModule : IRibbonModule
    {
        public string Name { get { return "Схемы систем"; } }

        public int Order { get { return 295; } }

        public void Register(UIControlledApplication app, string tabName)
        {
            RibbonPanel panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Сети", RibbonSection.Ios);

            // The command class is found at run time from this assembly's file path and the full
            // class name string, so renaming or moving that class without changing the string
            // leaves a button that cannot start its command.
            var data = new PushButtonData(
                "SystemSchemes",
                "Схемы\nсистем",
                Assembly.GetExecutingAssembly().Location,
                "AlraDex.SystemSchemes.Commands.SystemSchemesCommand");
            data.ToolTip = "3D-вид в изометрии на каждую выбранную систему: вентиляцию, трубопроводы, электрику.";
            data.LongDescription = "Отметьте системы в списке и нажмите «Создать». На каждую строится свой 3D-вид с именем системы, рамка вида по её габаритам. На виде только элементы этой системы с фитингами и арматурой; другие системы, архитектура, связи, оси, уровни и аннотации скрыты.\n\nВид с таким именем уже есть: он обновится, второй не появится.\n\nЭлектрику можно группировать по любому параметру лотков, коробов и приборов, в том числе по общему параметру проекта, или по щитам и цепям.";

            var button = panel.AddItem(data) as PushButton;
            // AddItem's result is cast with as, so if it is not a PushButton the icon step is
            // skipped instead of throwing.
            if (button != null)
            {
                try
                {
                    SetIcons(button);
                }
                catch
                {
                    // Без иконки кнопка всё равно работает.
                }
            }
        }

        // Apart from Register, so that an imaging library that cannot be loaded fails inside the
        // try above rather than when Register itself is compiled.
        private static void SetIcons(PushButton button)
        {
            button.LargeImage = SystemSchemesIcon.Create(32);
            button.Image = SystemSchemesIcon.Create(16);
        }
    }
}
