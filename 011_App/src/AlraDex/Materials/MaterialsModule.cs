/*
 * Adds one push button to the shared "Правка" panel in the BIM section of the given tab, creating
 * the panel if needed. Clicking the button runs the materials command class from this same
 * assembly. The button's large and small icons are set after it is added, and a failure there
 * leaves the button without an image.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using AlraDex.Materials.Assets;

namespace AlraDex.Materials
{
    /// <summary>Модуль вкладки AlraDex: обзор, правка и уборка материалов проекта.</summary>
    public class MaterialsModule : IRibbonModule
    {
        public string Name
        {
            get { return "Материалы"; }
        }

        public int Order
        {
            get { return 150; }
        }

        public void Register(UIControlledApplication app, string tabName)
        {
            // The panel is fetched or created, so other modules can place buttons on the same
            // panel.
            RibbonPanel panel = app.GetOrCreatePanel(tabName, "Правка", RibbonSection.Bim);
            // Revit loads the command class by assembly path and full type name, so the path of
            // this running DLL has to be passed.
            string asm = Assembly.GetExecutingAssembly().Location;

            var open = new PushButtonData("Materials",
                "Мате-\nриалы",
                asm, "AlraDex.Materials.Commands.MaterialsCommand")
            {
                ToolTip = "Что заведено, где используется, чем свести дубли",
                LongDescription =
                    "Показывает материалы модели и число использований у каждого. Список фильтруется до " +
                    "неиспользуемых, лишнее удаляется разом. «Свести дубль» заменяет один материал другим " +
                    "в параметрах элементов и типов и в слоях составных конструкций; покраска граней " +
                    "не трогается. Материалы внутри вложенных семейств в счётчик не попадают, удалить их " +
                    "Revit не даст."
            };

            // The `as` cast yields null if the added item is not a PushButton, and icon setup is
            // then skipped.
            var button = panel.AddItem(open) as PushButton;
            if (button != null)
            {
                // Any exception from building the icons is swallowed, so registration still
                // succeeds and only the image is missing.
                try
                {
                    SetIcons(button);
                }
                catch
                {
                    // Иконка косметична.
                }
            }
        }

        // Apart from Register, so that an imaging library that cannot be loaded fails inside the
        // try above rather than when Register itself is compiled.
        private static void SetIcons(PushButton button)
        {
            // Both images come from the same generator, at 32 pixels for the large image and 16
            // for the small one.
            button.LargeImage = MaterialsIcon.Create(32);
            button.Image = MaterialsIcon.Create(16);
        }
    }
}
