/*
 * Registers one ribbon push button that Revit binds to a command class by assembly path and full
 * class name, then attaches icons, where any failure only leaves the button without images.
 */
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using CopyBetween.Core;

namespace AlraDex.CopyBetween
{
    public class CopyBetweenModule : IRibbonModule
    {
        public string Name => "Перенос между моделями";
        public int Order => 170;

        public void Register(UIControlledApplication app, string tabName)
        {
            // The panel is fetched or created, so other modules naming the same panel and section
            // can share it.
            var panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Координация", RibbonSection.Bim);

            // Revit resolves the command from this path plus the class-name string, so renaming or
            // moving CopyBetweenCommand must update that string.
            var asm = System.Reflection.Assembly.GetExecutingAssembly().Location;
            var btnData = new PushButtonData(
                "CopyBetween",
                "Перенос\nмежду моделями",
                asm,
                "AlraDex.CopyBetween.Commands.CopyBetweenCommand")
            {
                ToolTip = "Перенос легенд, спецификаций, чертёжных видов, шаблонов и фильтров между открытыми моделями",
                LongDescription =
                    "Источник: один документ, приёмников можно отметить сразу несколько. " +
                    "Объекты, которые уже есть в приёмнике, помечаются в списке и по умолчанию пропускаются."
            };

            // Icons are set only when AddItem returns a PushButton.
            if (panel.AddItem(btnData) is PushButton btn)
            {
                try
                {
                    SetIcons(btn);
                }
                catch { /* иконка не критична */ }
            }
        }

        // Apart from Register, so that an imaging library that cannot be loaded fails inside the
        // try above rather than when Register itself is compiled.
        static void SetIcons(PushButton btn)
        {
            // One factory supplies both sizes: 32 for the large image, 16 for the small.
            btn.LargeImage = PagesIconFactory.CreateIcon(32);
            btn.Image = PagesIconFactory.CreateIcon(16);
        }
    }
}
