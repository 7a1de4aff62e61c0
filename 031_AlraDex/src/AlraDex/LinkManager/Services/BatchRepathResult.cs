using System.Collections.Generic;

namespace AlraDex.LinkManager.Services
{
    /// <summary>Итоги пакетного переписывания путей.</summary>
    public class BatchRepathResult
    {
        /// <summary>Связей, которым путь переписан.</summary>
        public int Ok;

        /// <summary>Связей, которым указанный файл не подошёл.</summary>
        public int Failed;

        /// <summary>Связей, пропущенных пакетом.</summary>
        public int Skipped;
        /// <summary>У каждой из них – почему.</summary>
        public List<string> SkippedDetails = new List<string>();
        /// <summary>Связи, для которых файл не найден.</summary>
        public List<string> NotFound = new List<string>();
        /// <summary>Почему файл не подошёл.</summary>
        public List<string> FailureDetails = new List<string>();
    }
}
