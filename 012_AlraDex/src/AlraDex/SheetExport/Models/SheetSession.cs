/*
 * Per-sheet export state: sheet number, selection flag, optional color override and paper name.
 */
namespace AlraDex.SheetExport.Models
{
    public class SheetSession
    {
        public string Number { get; set; }
        public bool Selected { get; set; }
        public ColorMode? Color { get; set; }
        public string Paper { get; set; }
    }
}
