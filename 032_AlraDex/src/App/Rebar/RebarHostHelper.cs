/*
 * Gathers the bars, area reinforcements and path reinforcements that Revit reports for a host. It
 * splits them by whether they carry the host-link entity from HostLinkStorage. It also turns an
 * unsuitable host into a message string.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Resources;

namespace App.Rebar
{
    /// <summary>Арматура, привязанная к хосту в Revit, и проверка пригодности хоста.</summary>
    public static class RebarHostHelper
    {
        /// <summary>Все стержни, армирование по площади и по траектории, привязанные к хосту.</summary>
        public static IList<Element> GetHostedRebars(Element host)
        {
            var list = new List<Element>();
            if (host == null) return list;
            // An element without host data yields an empty list. Exceptions are not caught here,
            // unlike in GetHostValidationError.
            var hostData = RebarHostData.GetRebarHostData(host);
            if (hostData == null) return list;
            list.AddRange(hostData.GetRebarsInHost().Cast<Element>());
            list.AddRange(hostData.GetAreaReinforcementsInHost().Cast<Element>());
            list.AddRange(hostData.GetPathReinforcementsInHost().Cast<Element>());
            return list;
        }

        public static GroupingHelper.PartitionResult<Element> PartitionHostedRebars(Element host)
        {
            // Own means the element carries the link entity, whatever host id that entity stores.
            return GroupingHelper.Partition<Element>(GetHostedRebars(host), HostLinkStorage.HasHostUniqueId);
        }

        /// <summary>Отсутствующий или непригодный хост вернёт текст причины; null — хост подходит.</summary>
        public static string GetHostValidationError(Element host)
        {
            if (host == null) return StringTable.Text202();
            RebarHostData data;
            // Any exception is treated as missing host data, and the same applies to IsValidHost
            // below.
            try { data = RebarHostData.GetRebarHostData(host); } catch { data = null; }
            if (data == null) return StringTable.Text224();
            bool ok;
            try { ok = data.IsValidHost(); } catch { ok = false; }
            if (ok) return null;
            // Floors and walls get their own message, and other invalid hosts get the general one.
            return host is Floor || host is Wall ? StringTable.Text226() : StringTable.Text225();
        }
    }
}
