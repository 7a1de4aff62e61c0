/*
 * Registers a ribbon push button that launches ClashManagerCommand on the "Проверка" panel in the
 * BIM section of the given tab. Register gets or creates that panel and points the button at the
 * executing assembly and the command's full type name. It then sets the icons inside a try, so an
 * icon failure leaves the button without images instead of stopping registration.
 */
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using AlraDex.ClashManager.Assets;
using AlraDex.ClashManager.Commands;

namespace AlraDex.ClashManager
{
    /// <summary>
    /// Модуль ленты: кнопка «Менеджер коллизий».
    /// </summary>
    public class ClashManagerModule : IRibbonModule
    {
        public string Name => "Менеджер коллизий";
        public int Order => 220;

        public void Register(UIControlledApplication app, string tabName)
        {
            var panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Проверка", RibbonSection.Bim);

            // Revit finds the command by this path plus the type name, so it must be the assembly
            // that contains ClashManagerCommand.
            string assembly = System.Reflection.Assembly.GetExecutingAssembly().Location;

            var data = new PushButtonData(
                "ClashManager",
                "Менеджер\nколлизий",
                assembly,
                typeof(ClashManagerCommand).FullName)
            {
                ToolTip = "Отчёт о коллизиях в работе: статусы, комментарии, ответственные и переход к элементам",
                LongDescription = "Читает XML-отчёт Clash Detective из Navisworks либо снимок "
                    + "коллизий из базы продукта TELRETIA. Список разбит по проверкам; у каждой "
                    + "коллизии есть статус (активная, в работе, исправлена, не коллизия), "
                    + "комментарий и ответственный. «Показать» выделяет элементы в текущем виде, "
                    + "«Найти» открывает вид с подрезкой по границам коллизии. Статусы хранятся в "
                    + "JSON рядом с отчётом: если отчёт лежит в общей папке, они видны всей команде."
            };

            // Icons are set only when AddItem returns a PushButton.
            if (panel.AddItem(data) is PushButton btn)
            {
                try
                {
                    SetIcons(btn);
                }
                catch { }
            }
        }

        // Apart from Register, so that an imaging library that cannot be loaded fails inside the
        // try above rather than when Register itself is compiled.
        static void SetIcons(PushButton btn)
        {
            // The 32-pixel icon becomes the large image and the 16-pixel icon the small one.
            btn.LargeImage = ClashManagerIcon.Create(32);
            btn.Image = ClashManagerIcon.Create(16);
        }
    }
}
