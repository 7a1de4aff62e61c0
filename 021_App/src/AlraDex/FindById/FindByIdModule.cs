using Autodesk.Revit.UI;
using AlraDex.Core;

namespace AlraDex.FindById
{
    public class FindByIdModule : IRibbonModule
    {
        public string Name => "ID элементов";
        public int Order => 45;

        public void Register(UIControlledApplication app, string tabName)
        {
            var panel = AlraDex.Core.RibbonHelper.GetOrCreatePanel(app, tabName, "Правка", 
                AlraDex.Core.Ribbon.RibbonSection.Bim);

            // The internal name "FindById" must stay unique within the panel, and the class name
            // string must match the command's full type name in this assembly, or the button fails
            // when clicked.
            var pbData = new PushButtonData(
                "FindById",
                "ID\nэлементов",
                System.Reflection.Assembly.GetExecutingAssembly().Location,
                "AlraDex.FindById.Commands.FindByIdCommand")
            {
                ToolTip = "Получить Id выделенных элементов и найти элементы по Id.",
                LongDescription = "Слева: Id выделенного, включая элементы, выбранные внутри связей. Копируются числами через пробел, как их принимает диалог Revit «Выбрать по Id»; элемент связи пишется отдельной строкой вида 123456@АР.rvt.\n\nСправа: вставьте Id, и элементы найдутся в этой модели и во всех её связях. Найденное можно выделить, изолировать и подрезать по нему отдельный 3D-вид."
            };

            // The result is cast with "as", so a non-PushButton result only skips the icons.
            var btn = panel.AddItem(pbData) as PushButton;
            if (btn != null)
            {
                // Icon creation failures are swallowed, so the button stays registered without
                // images.
                try
                {
                    SetIcons(btn);
                }
                catch { }
            }
        }

        // Apart from Register, so that an imaging library that cannot be loaded fails inside the
        // try above rather than when Register itself is compiled.
        private static void SetIcons(PushButton btn)
        {
            // Большая иконка нужна для Large-кнопки (иначе WPF масштабирует 16 px и размывает),
            // маленькая — для pulldown/stack-режима.
            btn.LargeImage = App.Navigation.IconFactory.CreateIcon(32);
            btn.Image = App.Navigation.IconFactory.CreateIcon(16);
        }
    }
}
