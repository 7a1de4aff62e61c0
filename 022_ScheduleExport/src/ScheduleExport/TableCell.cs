/*
 * One exported cell: text, font flags, background, alignment, merge spans defaulting to 1, and
 * Skip for cells covered by a merge.
 */
namespace ScheduleExport
{
    public class TableCell
    {
        public bool Bold;
        public bool Italic;
        public bool Underline;
        public string BackgroundHex;
        public string Align;
        public bool Skip;
        public string Text = string.Empty;
        public int ColSpan = 1;
        public int RowSpan = 1;
    }
}
