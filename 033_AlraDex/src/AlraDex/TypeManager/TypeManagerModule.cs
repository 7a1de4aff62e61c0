/*
 * Puts one push button on the "Правка" panel in the Bim section of the given ribbon tab. A click
 * runs a command class that Revit looks up by its full name in this same assembly file. The button
 * then gets drawn icons, and a failure while making them is swallowed so the button still appears.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using AlraDex.TypeManager.Assets;

namespace AlraDex.TypeManager
{
    /// <summary>
    /// <para>Регистрирует кнопку «Типоразмеры» на вкладке ленты.</para>
    /// </summary>
    public class TypeManagerModule : IRibbonModule
    {
        public string Name => "Типоразмеры";
        public int Order => 140;

        public void Register(UIControlledApplication app, string tabName)
        {
            RibbonPanel panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Правка", RibbonSection.Bim);

            // Revit loads the command from this assembly path by the class-name string below, so
            // that string must stay equal to the command type's full name.
            string asmPath = Assembly.GetExecutingAssembly().Location;
            PushButtonData data = new PushButtonData(
                "TypeManager",
                "Типо-\nразмеры",
                asmPath,
                "AlraDex.TypeManager.Commands.TypeManagerCommand")
            {
                ToolTip = "Что заведено в модели, что используется и правки над этим",
                LongDescription =
                    "Показывает типоразмеры выбранной категории и число экземпляров у каждого. " +
                    "Отсюда можно переименовать, дублировать, показать экземпляры в модели, " +
                    "удалить всё, у чего экземпляров нет, и перевести экземпляры одного " +
                    "типоразмера на другой. Последний тип семейства и типы, на которые ссылается " +
                    "шаблон вида, Revit удалить не даст: они останутся и попадут в отчёт."
            };

            // If AddItem returns anything other than a PushButton, the icons are simply not set.
            if (panel.AddItem(data) is PushButton btn)
            {
                try
                {
                    // Any exception from making the icons is caught and ignored, leaving a working
                    // button with no image.
                    SetIcons(btn);
                }
                catch { }
            }
        }

        // Apart from Register, so that an imaging library that cannot be loaded fails inside the
        // try above rather than when Register itself is compiled.
        private static void SetIcons(PushButton btn)
        {
            // The 32-pixel image goes to LargeImage and the 16-pixel one to Image.
            btn.LargeImage = TypeManagerIcon.Create(32);
            btn.Image = TypeManagerIcon.Create(16);
        }
    }
}
