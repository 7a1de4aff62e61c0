namespace AlraDex.ScheduleExport
{
    /// <summary>
    /// Тексты схемы вывода и сообщений о спецификациях, пропавших из модели и вернувшихся в неё.
    /// </summary>
    public static class I18n
    {
        public const string CalculatedPlaceholder = "(без имени)";
        public const string Revit = "Revit";
        public const string ScheduleOne = "спецификация";
        public const string ScheduleFew = "спецификации";
        public const string ScheduleMany = "спецификаций";
        public const string NewBook = "Новая книга";

        public const string NamePrefix = "Спецификация «";
        public const string ListSuffix = ".";
        public const string AndMore = " и ещё ";
        public const string ScheduleListPrefix = "Спецификации удалены в модели: ";
        public const string ScheduleNameSuffix = "» удалена в модели.";
        public const string BookListPrefix = "Спецификации снова в модели: ";
        public const string BookNameSuffix = "» снова в модели.";
        public const string SummaryListPrefix = "Пропущены спецификации, удалённые в модели: ";
        public const string SummaryNameSuffix = "» удалена в модели и пропущена.";
    }
}
