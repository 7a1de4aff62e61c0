/*
 * Enumerates five view tools, numbered by declaration order from SheetNumbering as 0.
 */
namespace AlraDex.ViewTools.Models
{
  public enum ViewTool
  {
    SheetNumbering,

    Favorites,

    CropByBox,

    SectionBox,

    Datum,
  }
}
