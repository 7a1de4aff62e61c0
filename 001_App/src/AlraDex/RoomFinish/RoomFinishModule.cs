/*
 * Registers the room tools on the ribbon. Register gets or creates a panel named by Name in the
 * RibbonSection.Ar section of the given tab, then adds four push buttons through Add, one per room
 * tool. Each button names a command class in this same assembly by its full name, so this file
 * sets only the button's label, tooltip and long description, and the behaviour lives in that
 * command. Add then asks ToolIcons for 32 and 16 pixel images for the tool, and a failure there
 * leaves the button in place without icons.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;

using Planning;
using RoomTool = Planning.FinishAction;

namespace AlraDex.RoomFinish
{
    /// <summary>
    /// Модуль «Помещения»: отделка, развёртки и правка помещений.
    /// </summary>
    public class RoomFinishModule : IRibbonModule
    {
        /// <summary>
        /// Register also passes this value as the panel title, so changing it changes which panel
        /// the buttons go into.
        /// </summary>
        public string Name => "Помещения";
        public int Order => 250;

        public void Register(UIControlledApplication app, string tabName)
        {
            var panel = RibbonHelper.GetOrCreatePanel(app, tabName, Name, RibbonSection.Ar);
            // Every button gets this path together with its command class name as a string. A
            // renamed or moved command class is therefore not caught by the compiler.
            var asmPath = Assembly.GetExecutingAssembly().Location;

            // The name argument is the button's internal name, and each call uses its own. The \n
            // in the label splits it over two lines on the button.
            Add(panel, asmPath, RoomTool.Finish, "RoomFinish", "Отделка\nпомещений", "AlraDex.RoomFinish.Commands.RoomFinishCommand",
                "Стены, полы, потолки и плинтусы по контурам помещений",
                "Строит отделку по контурам помещений. Тип берётся из правила «значение параметра помещения: " +
                "типы отделки», поэтому санузлы, коридоры и комнаты отделываются за один проход. Отделка не " +
                "ограничивает помещения, поэтому площади не меняются; повторный запуск заменяет прошлую отделку, " +
                "а не дублирует её. Ведомость отделки в Excel строит отдельная кнопка.");

            Add(panel, asmPath, RoomTool.DeleteUnplaced, "RoomsDeleteUnplaced", "Удалить\nнеразмещённые",
                "AlraDex.RoomFinish.Commands.DeleteUnplacedRoomsCommand",
                "Убрать из проекта помещения, которые нигде не размещены",
                "Неразмещённое помещение числится в списке проекта, но не стоит ни на одном плане: оно " +
                "попадает в спецификации пустой строкой и мешает считать площади. Команда показывает список " +
                "найденных и удаляет их одной операцией отмены. Помещения с разомкнутыми границами не " +
                "трогаются: они размещены, и это другая ошибка.");

            Add(panel, asmPath, RoomTool.Stretch, "RoomsStretch", "Растянуть\nпомещения", "AlraDex.RoomFinish.Commands.StretchRoomsCommand",
                "Растянуть помещения до ближайших конструкций",
                "По умолчанию помещение имеет фиксированную высоту и не достаёт до перекрытия: объём считается " +
                "неверно, а стояки и шахты в помещение не попадают. Команда ищет конструкции геометрией (лучом " +
                "вверх и вниз) и ставит верх под ближайшее перекрытие, потолок или кровлю, а низ на ближайший " +
                "пол под комнатой. Привязка «к уровню выше» тут не годится: над комнатой может висеть подшивной " +
                "потолок, в двусветном пространстве уровня выше нет вовсе, а на последнем этаже сверху кровля. " +
                "Лучи пускаются из нескольких точек внутри помещения, потому что центр может попасть в шахту " +
                "или в колонну. Если сверху не нашлось ничего, команда пробует уровень выше. Работает по " +
                "выделению, а без выделения обрабатывает всю модель с подтверждением.");

            Add(panel, asmPath, RoomTool.Elevations, "RoomElevations", "Развёртки\nпомещений", "AlraDex.RoomFinish.Commands.RoomElevationsCommand",
                "Развёртки стен выделенных помещений",
                "На каждую стену помещения строит свою развёртку. По умолчанию разрезами: разрез разворачивается " +
                "в любую сторону, поэтому охватывает уступы и косые стены, а марка фасада умеет только четыре " +
                "направления по осям вида и на непрямоугольной комнате половину стен пропускает. Готовые " +
                "развёртки можно сразу разложить на лист: существующий, один новый на все или по листу на " +
                "каждое помещение; на листе они встают друг за другом в ряд. Запускается с плана.");
        }

        private static void Add(RibbonPanel panel, string asmPath, RoomTool tool, string name, string text,
            string command, string toolTip, string description)
        {
            // ToolTip is the short hover text. LongDescription is the longer text Revit shows as
            // the hover continues.
            var data = new PushButtonData(name, text, asmPath, command)
            {
                ToolTip = toolTip,
                LongDescription = description
            };

            // AddItem returns a general ribbon item. Icons are attached only when that item is a
            // PushButton; otherwise the button keeps no images.
            if (panel.AddItem(data) is PushButton btn)
            {
                try
                {
                    // The empty catch swallows any exception from icon creation, so a failed image
                    // never stops Register from adding the remaining buttons.
                    SetIcons(btn, tool);
                }
                catch { }
            }
        }

        // Apart from Add, so that an imaging library that cannot be loaded fails inside the try
        // above rather than when Add itself is compiled.
        private static void SetIcons(PushButton btn, RoomTool tool)
        {
            // Both sizes come from the same tool value. The 32 pixel image is for the large button
            // and the 16 pixel image for the small one.
            btn.LargeImage = ToolIcons.CreateIcon(tool, 32);
            btn.Image = ToolIcons.CreateIcon(tool, 16);
        }
    }
}
