/*
 * One model to export: its source path and whether it is included.
 */
namespace AlraDex.ModelExport.Models
{
    public class ExportTask
    {
        public bool Enabled { get; set; } = true;
        public string SourcePath { get; set; } = string.Empty;
    }
}
