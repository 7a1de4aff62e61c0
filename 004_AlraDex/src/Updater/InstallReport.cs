using System.Collections.Generic;

namespace AlraDex.Updater
{
    /// <summary>
    /// Что обновление успело обновить: из этого собирается итоговая карточка.
    /// </summary>
    internal sealed class InstallReport
    {
        /// <summary>Версия плагина после обновления и до него.</summary>
        public string PluginVersion = string.Empty;
        /// <summary>
        /// Empty PluginFrom and PluginVersion mean the plugin was not updated; Compose then omits
        /// its line.
        /// </summary>
        public string PluginFrom = string.Empty;
        /// <summary>Годы Revit, где встала сборка, — «2024, 2025».</summary>
        public string Years = string.Empty;
        public string UpdaterVersion = string.Empty;
        public string UpdaterFrom = string.Empty;
        /// <summary>
        /// Compared with the stored shown-for value to decide whether notes appear again.
        /// </summary>
        public string ReleaseVersion = string.Empty;
        /// <summary>Заметки к выпуску обычным текстом.</summary>
        public string Notes = string.Empty;
        /// <summary>Изменения по выпускам.</summary>
        public List<ReleaseChanges> Changes = new List<ReleaseChanges>();
        /// <summary>Ссылка на страницу заметок.</summary>
        public string NotesUrl = string.Empty;
    }
}
