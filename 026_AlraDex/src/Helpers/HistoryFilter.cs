/*
 * Carries the criteria for one history query: model names, UTC time range, user, category, type,
 * action, element id and a row cap.
 */
using System;

namespace Helpers
{
    public class HistoryFilter
    {
        public string ModelName;
        public string LocalModelName;

        public DateTime? FromUtc;
        public DateTime? ToUtc;

        public string UserName;
        public string Category;
        public string TypeName;

        public ChangeKind? Action;

        public long? ElementId;

        public int Limit = 5000;
    }
}
