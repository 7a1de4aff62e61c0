/*
 * A named snapshot of export settings, kept in the profiles list.
 */
namespace AlraDex.ModelExport.Models
{
    public class ExportProfile
    {
        public string Name { get; set; } = string.Empty;
        public ExportSettings Settings { get; set; } = new ExportSettings();
    }
}
