using System.Collections.Generic;
using System.Linq;
using AlraDex.Core.Watch;

namespace AlraDex.Materials.ViewModels
{
    /// <summary>
    /// Сводит сообщения об ушедших и вернувшихся материалах в одну строку для строки состояния.
    /// </summary>
    public static class ReturnNotes
    {
        public static string Said(IEnumerable<string> lost, IEnumerable<string> back)
        {
            // Null lists count as empty; lost notes come before returned ones in the joined text.
            return Glue.Sentences((lost == null ? Enumerable.Empty<string>() : lost).Concat(back == null ? Enumerable.Empty<string>() : back).ToArray());
        }
    }
}
