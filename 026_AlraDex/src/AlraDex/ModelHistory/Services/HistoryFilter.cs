using System;
using HistoryAction = ChangeTracking.ChangeKind;
using AlraDex.ModelHistory.Models;

namespace AlraDex.ModelHistory.Services
{
    /// <summary>Условия отбора записей истории.</summary>
    public class HistoryFilter
    {
        /// <summary><c>null</c> — без ограничения.</summary>
        public string ModelName;
        public DateTime? FromUtc;
        public DateTime? ToUtc;

        public string UserName;
        public string Category;
        public string TypeName;
        public HistoryAction? Action;

        public long? ElementId;

        /// <summary>Сколько записей читать: лента показывает последние.</summary>
        public int Limit = 5000;
    }
}
