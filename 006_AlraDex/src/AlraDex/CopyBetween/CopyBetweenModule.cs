using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using AlraDex.CopyBetween.Assets;

namespace AlraDex.CopyBetween
{
    public class CopyBetweenModule : IRibbonModule
    {
        public string Name => "Перенос между моделями";
        public int Order => 170;

        public void Register(UIControlledApplication app, string tabName)
        {
            var panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Координация", RibbonSection.Documentation);

            // The button's assembly path is the loaded assembly's own location, so the command
            // class named below must live in this same assembly.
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

            // AddItem can return something other than a PushButton; then the button keeps no icon.
            if (panel.AddItem(btnData) is PushButton btn)
            {
                // Icon failures are swallowed so the button still registers without images.
                try
                {
                    // Large image is 32 px and the small one 16 px, matching the two ribbon sizes.
                    btn.LargeImage = CopyBetweenIcon.Create(32);
                    btn.Image = CopyBetweenIcon.Create(16);
                }
                catch { /* иконка не критична */ }
            }
        }
    }
}
