/*
 * Registers the "Размеры" ribbon panel and fills it with push buttons for the dimensioning
 * commands, in the order they are added. Register first gets or creates the panel, then sends each
 * command through Add. Add builds the button with Data and passes it to RibbonHelper.Stack, and
 * from "Соединить" on the buttons are flagged as icon-only. The settings button is also built with
 * Data but goes to RibbonHelper.SlideOut instead of Stack. Data fills in the tooltip and long
 * description and then tries to attach icons, which no button depends on.
 */
using System;
using System.IO;
using System.Reflection;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using AlraDex.Dimensions.Assets;
using DimensionTool = App.GridDimensioning.ToolKind;

namespace AlraDex.Dimensions
{
    /// <summary>
    /// Панель «Размеры» на вкладке: команды размерных цепочек и отметок.
    /// Настройки убираются в выдвижную часть панели.
    /// </summary>
    public class DimensionsModule : IRibbonModule
    {
        /// <summary>
        /// Returned as a fixed string that equals the panel title passed to GetOrCreatePanel in
        /// Register. If one is changed, the other has to be changed to match.
        /// </summary>
        public string Name
        {
            get { return "Размеры"; }
        }

        /// <summary>
        /// Fixed value returned for the IRibbonModule contract. How it is compared with other
        /// modules is decided outside this class.
        /// </summary>
        public int Order
        {
            get { return 90; }
        }

        public void Register(UIControlledApplication app, string tabName)
        {
            // The panel is looked up by tab name, title and section. Calling Register again reuses
            // the same panel rather than adding a second one, as long as the title stays
            // "Размеры".
            var panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Размеры", RibbonSection.Common);
            // PushButtonData takes the path of the assembly that holds each command class. Every
            // button is tied to this add-in's own DLL, so the command strings below must be full
            // class names (namespace plus class) that exist in it.
            var asm   = System.Reflection.Assembly.GetExecutingAssembly().Location;

            // Each call supplies a tool kind for the icon, a button name, a caption, the command
            // class, a short tooltip and a long description. Revit requires button names to be
            // unique within a panel, so a repeated name such as "DimGrids" would make registration
            // throw.
            Add(panel, asm, DimensionTool.Grids,   "DimGrids",    "По осям", "AlraDex.Dimensions.Commands.GridDimensionsCommand",
                "Размерные цепочки по осям активного вида",
                "Строит по цепочке на каждую пачку параллельных осей: отдельно по буквенным и по цифровым. " +
                "Отсчёт идёт от крайней перпендикулярной оси, то есть от края здания в осях. " +
                "Отступ по умолчанию 10 мм, минимум по ГОСТ 2.307-2011 от контура до первой размерной линии; " +
                "задаётся в миллиметрах листа и умножается на масштаб вида. " +
                "Цепочки ставятся сверху и слева. " +
                "Работает по выделению, а без выделения обрабатывает все оси вида.");
            Add(panel, asm, DimensionTool.Wall,    "DimWall",     "По стене", "AlraDex.Dimensions.Commands.WallDimensionsCommand",
                "Цепочка по торцам стены и проёмам в ней",
                "По каждой выделенной стене строит цепочку с отметками торцов и краёв каждого окна и двери. " +
                "Сторону обмера выбирают в окне: по наружной или по внутренней грани. Она определяется по самой " +
                "стене, а не по направлению, в котором её начертили. Размер привязывается к граням и " +
                "пересчитывается при изменении толщины стены и сдвиге проёма. Дуговые стены пропускаются.");
            Add(panel, asm, DimensionTool.Plan,    "DimPlan",     "На плане", "AlraDex.Dimensions.Commands.PlanDimensionsCommand",
                "Образмеривание плана: стены, перекрытия, колонны, сваи, зоны армирования",
                "Одно окно с вкладками по видам элементов. " +
                "План этажа: цепочки вдоль выбранных стен и по осям; " +
                "стены: поперечный и продольный размер каждой стены с привязкой к ближайшей оси; " +
                "перекрытия: внешние грани и проёмы; " +
                "колонны: габариты прямоугольных сечений; " +
                "сваи: позиционные размеры группами; " +
                "армирование: границы зон усиления. " +
                "Обрабатываются прямолинейные элементы, стоящие ортогонально друг другу.");
            Add(panel, asm, DimensionTool.Outer,   "DimOuter",    "Наружные", "AlraDex.Dimensions.Commands.OuterDimensionsCommand",
                "Наружные размерные цепочки вокруг плана этажа по сохранённому профилю",
                "Ставит цепочки с выбранных сторон здания: проёмы и простенки, пересекающие стены, " +
                "оси, крайние оси и габарит. Состав и порядок цепочек задаются профилем, профили " +
                "сохраняются по имени. Отступы считаются в миллиметрах листа и умножаются на масштаб " +
                "вида. Грани ближе заданного расстояния сливаются в одну отметку.");
            // From here on iconOnly is true, so these buttons are stacked without their captions.
            // The grids, wall, plan and outer buttons above keep the default of false.
            Add(panel, asm, DimensionTool.Merge,   "DimMerge",    "Соединить", "AlraDex.Dimensions.Commands.MergeDimensionsCommand",
                "Слить выделенные размеры в одну цепочку",
                "Собирает выделенные размеры, лежащие на одной прямой, в одну цепочку: ссылки объединяются, " +
                "повторы отбрасываются, прежние размеры удаляются. Разнонаправленные размеры соединить " +
                "нельзя: они группируются отдельно.", iconOnly: true);
            Add(panel, asm, DimensionTool.Split,   "DimSplit",    "Разбить", "AlraDex.Dimensions.Commands.SplitDimensionsCommand",
                "Разложить цепочку на отдельные размеры",
                "Раскладывает выделенные цепочки на отдельные размеры: обратная операция к " +
                "«Соединить». Разбиение идёт по соседним парам ссылок, значения совпадают с прежними. " +
                "Однозвенные размеры пропускаются.", iconOnly: true);
            Add(panel, asm, DimensionTool.Move,    "DimMove",     "Сдвинуть", "AlraDex.Dimensions.Commands.MoveDimensionsCommand",
                "Отодвинуть размерные линии на шаг",
                "Двигает выделенные размерные линии поперёк себя на шаг из настроек. Шаг задан в миллиметрах " +
                "листа и умножается на масштаб вида, так что полка отодвигается на одно и то же расстояние на " +
                "бумаге. Сторона зависит от того, как размер был проставлен: если линия ушла к объекту, " +
                "поставьте шаг с минусом.", iconOnly: true);
            Add(panel, asm, DimensionTool.Spot,    "DimSpot",     "Отметки верха", "AlraDex.Dimensions.Commands.SpotElevationsCommand",
                "Отметки верха выделенных элементов",
                "Ставит высотную отметку на верхнюю поверхность каждого выделенного элемента: перекрытий и " +
                "площадок, кровель, пандусов и лестниц, фундаментов, балок и колонн, стен и парапетов. " +
                "Горизонтальная грань берётся в первую очередь; если её нет, отметка встаёт на наклонную " +
                "поверхность. Привязка идёт к грани, поэтому отметка пересчитывается при изменении элемента.",
                iconOnly: true);
            Add(panel, asm, DimensionTool.Openings, "DimOpenings", "Отметки проёмов", "AlraDex.Dimensions.Commands.OpeningElevationsCommand",
                "Отметки низа и верха окон и дверей",
                "Ставит по две отметки на каждый проём: низ и верх. Так их обычно подписывают парой. " +
                "Работает по выделению, а без выделения обрабатывает все окна и двери активного вида с подтверждением.",
                iconOnly: true);

            // Goes through Data directly rather than Add, because this button has to land in the
            // panel's slide-out area instead of being stacked. It must come after all the stacked
            // buttons, because Revit places everything added after the slide-out call into the
            // slide-out.
            RibbonHelper.SlideOut(panel, Data(asm, DimensionTool.Settings, "DimSettings", "Настройки размеров", "AlraDex.Dimensions.Commands.DimensionSettingsCommand",
                "Отступы и шаги команд этой панели",
                "Отступ размерной цепочки от крайней оси, шаг команды «Сдвинуть размеры», вынос полки " +
                "высотной отметки и тип размера для цепочек. Все расстояния заданы в миллиметрах листа; " +
                "значения по умолчанию: ГОСТ 2.307-2011."));
        }

        /// <summary>
        /// A thin wrapper that pairs Data with RibbonHelper.Stack. iconOnly defaults to false,
        /// which gives a captioned button.
        /// </summary>
        private static void Add(RibbonPanel panel, string asmPath, DimensionTool tool, string name, string text,
                                string command, string toolTip, string description, bool iconOnly = false)
        {
            RibbonHelper.Stack(panel, Data(asmPath, tool, name, text, command, toolTip, description), iconOnly);
        }

        /// <summary>
        /// Builds the button description without attaching it to any panel. This lets Add and the
        /// slide-out call share the same construction code.
        /// </summary>
        private static PushButtonData Data(string asmPath, DimensionTool tool, string name, string text,
                                           string command, string toolTip, string description)
        {
            var data = new PushButtonData(name, text, asmPath, command)
            {
                ToolTip = toolTip,
                LongDescription = description
            };
            // Any exception raised while creating the images is swallowed. The button is still
            // returned and registered, just without an icon, instead of stopping the whole panel's
            // registration.
            try
            {
                SetIcons(data, tool);
            }
            catch { /* значок необязателен */ }
            return data;
        }

        // Apart from Data, so that an imaging library that cannot be loaded fails inside the try
        // above rather than when Data itself is compiled.
        private static void SetIcons(PushButtonData data, DimensionTool tool)
        {
            // The 16-pixel image is used for small ribbon buttons and the 32-pixel one for large
            // buttons. The same tool kind is drawn at both sizes.
            data.Image       = DimensionIcons.Create(tool, 16);
            data.LargeImage  = DimensionIcons.Create(tool, 32);
        }
    }
}
