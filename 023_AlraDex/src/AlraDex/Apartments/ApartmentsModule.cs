/*
 * Plugs the apartments feature into the add-in. Session start and stop are forwarded to
 * ApartmentsSession, and Register places three push buttons on the "Помещения" panel of the given
 * tab. Each button's command is looked up by full class name in this same assembly. Icons are
 * attached in separate helpers whose calls sit in try blocks that swallow any exception, so a
 * failed icon leaves a button without an image but still registered. The select button is built as
 * data, gets its icons first and is then handed to RibbonHelper.Stack instead of being added
 * directly.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using Apartments.Core;
using Apartments.Icons;
using AlraDex.Apartments.Commands;
using AlraDex.Apartments.Services;
using AlraDex.Core;
using AlraDex.Core.Ribbon;

namespace AlraDex.Apartments
{
    public class ApartmentsModule : IRibbonModule, ISessionModule
    {
        public string Name => "Квартирография";
        public int Order => 260;

        /// <summary>
        /// The module has no fields of its own; starting and stopping are plain delegations to
        /// static methods of ApartmentsSession.
        /// </summary>
        public void StartSession(UIControlledApplication app)
        {
            ApartmentsSession.Start(app);
        }

        public void StopSession()
        {
            ApartmentsSession.Stop();
        }

        public void Register(UIControlledApplication app, string tabName)
        {
            var panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Помещения", RibbonSection.Ar);

            // Команды лежат в этой же сборке модуля — путь берём из самой сборки.
            var assemblyPath = Assembly.GetExecutingAssembly().Location;
            // The last argument must equal the command type's full name exactly; a mismatch is not
            // caught at compile time and shows up only when the button is pressed.
            var data = new PushButtonData(
                "Apartments",
                "Квартиро-\nграфия",
                assemblyPath,
                "AlraDex.Apartments.Commands.ApartmentsCommand")
            {
                ToolTip = "Сбор квартир, площади, нумерация и ведомость",
                LongDescription =
                    "Собирает помещения в квартиры по дверям и разделителям помещений и считает площади: " +
                    "площадь помещения с учётом черновой отделки, жилую, площадь квартиры, общую с коэффициентами и без. " +
                    "Вид помещения, коэффициент, толщина отделки и порядок нумерации берутся из матрицы помещений, а тип квартиры находится в таблице типов; " +
                    "обе таблицы правятся в окне и переносятся книгой Excel. В том же окне: проверка модели перед расчётом, " +
                    "нумерация квартир по корпусам и секциям, классификация по своим условиям и ведомость в Excel. " +
                    "Помещения без функционального назначения квартиры в расчёт не идут."
            };
            // AddItem returns a RibbonItem; the as-cast yields null when it is not a PushButton,
            // and then the icons are simply skipped.
            var button = panel.AddItem(data) as PushButton;
            if (button != null)
            {
                // Any exception from icon creation is discarded, so the button stays usable
                // without images.
                try
                {
                    SetApartmentsIcons(button);
                }
                catch { }
            }

            // Виды по квартирам: строит план каждой квартиры,
            // подрезанный по её контуру.
            var viewsData = new PushButtonData(
                "ApartmentViews",
                "Виды\nквартир",
                assemblyPath,
                "AlraDex.Apartments.Commands.ApartmentViewsCommand")
            {
                ToolTip = "План этажа на каждую квартиру с подрезкой по её контуру",
                LongDescription =
                    "Находит квартиры по параметру помещений и создаёт на каждую план этажа, подрезанный по " +
                    "внешнему контуру стен квартиры. Имя вида собирается по маске из значений параметров, " +
                    "шаблон вида и масштаб задаются в окне. " +
                    "Повторный запуск обновляет подрезку, имя и шаблон уже созданных видов и не делает дублей."
            };
            var viewsButton = panel.AddItem(viewsData) as PushButton;
            if (viewsButton != null)
            {
                try
                {
                    SetViewsIcons(viewsButton);
                }
                catch { }
            }

            // Unlike the two buttons above, the icons here are set on the PushButtonData itself,
            // since the item is created inside RibbonHelper.Stack rather than through AddItem.
            // Revit loads the availability class from the same assembly path, so
            // SelectApartmentAvailability must live in this assembly too.
            var selectData = new PushButtonData(
                "SelectApartment",
                "Выбрать квартиру",
                assemblyPath,
                "AlraDex.Apartments.Commands.SelectApartmentCommand")
            {
                ToolTip = "Выделяет все помещения квартир, в которые входят выделенные помещения",
                LongDescription =
                    "Кнопка доступна, когда выделено помещение. Квартиры находятся по параметру ID квартиры " +
                    "по всему проекту, вместе с помещениями других этажей многоуровневых квартир.",
                AvailabilityClassName = typeof(SelectApartmentAvailability).FullName
            };
            try
            {
                SetSelectIcons(selectData);
            }
            catch { }

            RibbonHelper.Stack(panel, selectData, false);
        }

        // The icons are set apart from Register, so that an imaging library that cannot be loaded
        // fails inside the try around each call rather than when Register itself is compiled.
        private static void SetApartmentsIcons(PushButton button)
        {
            // The 32-pixel image serves the large button form and the 16-pixel one the small form;
            // the other helpers follow the same pair of sizes.
            button.LargeImage = PlanIconFactory.CreatePlanIcon(32);
            button.Image = PlanIconFactory.CreatePlanIcon(16);
        }

        private static void SetViewsIcons(PushButton button)
        {
            button.LargeImage = PinIconFactory.CreatePinIcon(32);
            button.Image = PinIconFactory.CreatePinIcon(16);
        }

        private static void SetSelectIcons(PushButtonData data)
        {
            data.Image = BuildingIconFactory.CreateBuildingIcon(16);
            data.LargeImage = BuildingIconFactory.CreateBuildingIcon(32);
        }
    }
}
