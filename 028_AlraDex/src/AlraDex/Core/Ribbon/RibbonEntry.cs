/*
 * Plain data row for one ribbon button in the visibility list. It carries the button's name,
 * title, place on the ribbon, sort keys, lock flag and icons.
 */
using System.Windows.Media;

namespace AlraDex.Core.Ribbon
{
    /// <summary>Кнопка ленты в списке видимости.</summary>
    public class RibbonEntry
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string PanelName { get; set; }
        public RibbonSection Section { get; set; }
        /// <summary>
        /// These are the sort keys. SectionOrder is an index into SectionInfo.All. PanelOrder and
        /// ButtonOrder count from 1.
        /// </summary>
        public int SectionOrder { get; set; }
        public int PanelOrder { get; set; }
        public int ButtonOrder { get; set; }
        public bool Protected { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }
}
