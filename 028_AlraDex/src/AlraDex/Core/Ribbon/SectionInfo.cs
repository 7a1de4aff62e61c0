using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Linq;

namespace AlraDex.Core.Ribbon
{
    /// <summary>
    /// Один список разделов на всю вкладку AlraDex: внутренний ключ (от него зависит
    /// имя команды переключения), подпись в выпадающем списке и что сюда задумано класть.
    /// Порядок здесь задаёт порядок кнопок в переключателе, сперва общие инструменты.
    /// </summary>
    public class SectionInfo
    {
        public RibbonSection Section;
        public string Title;
        public string Planned;
        /// <summary>
        /// Built from the enum member name, e.g. Kr gives "AlraDex.Core.Ribbon.SwitchToKrCommand";
        /// renaming a member needs that class renamed too, and a stored choice under the old name
        /// falls back to Common.
        /// </summary>
        public string CommandClass => "AlraDex.Core.Ribbon.SwitchTo" + Section + "Command";

        public static readonly SectionInfo[] All =
        {
            new SectionInfo
            {
                Section = RibbonSection.Common, Title = "Общие",
                Planned = "оформление, печать, выдача"
            },
            new SectionInfo
            {
                Section = RibbonSection.Bim, Title = "BIM",
                Planned = "координация, связи, управление моделью"
            },
            new SectionInfo
            {
                Section = RibbonSection.Ar, Title = "АР",
                Planned = "квартирография, отделка стен, полов и потолков, площади помещений"
            },
            new SectionInfo
            {
                Section = RibbonSection.Kr, Title = "КР",
                Planned = "армирование, спецификации арматуры, узлы"
            },
            new SectionInfo
            {
                Section = RibbonSection.Ios, Title = "ИОС",
                Planned = "трассы воздуховодов и трубопроводов, кабельные лотки, задание на отверстия, спецификации оборудования"
            }
        };

        /// <summary>
        /// This order also decides which section Apply falls back to.
        /// </summary>
        public static IEnumerable<SectionInfo> Selectable => All;

        public static SectionInfo Get(RibbonSection s)
        {
            // Null for a section absent from All, such as Always.
            return All.FirstOrDefault(i => i.Section == s);
        }
    }
}
