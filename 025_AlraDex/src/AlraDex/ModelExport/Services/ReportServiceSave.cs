namespace AlraDex.ModelExport.Services
{
    public partial class ReportService
    {
        public string SaveError { get; private set; }

        public string SaveNote { get; private set; }

        /// <summary>
        /// The report as a workbook; when that can't be written, the rows as CSV, and the note
        /// says so. Null, with the reason in SaveError, when neither is written.
        /// </summary>
        public string Save(string fallbackFolder)
        {
            SaveError = SaveNote = null;
            string path = SaveXlsx(fallbackFolder);
            if (path != null) return path;
            path = SaveCsv(fallbackFolder);
            if (path != null) SaveNote = "книга Excel не записана, отчёт сохранён как CSV";
            else SaveError = "нечего сохранять или папка отчёта недоступна";
            return path;
        }
    }
}
