/*
 * Extends ChangeReport with recalculation counters, a key, a stale flag and lists of conflicts and
 * items not recalculated.
 */
using ApartmentImport;

namespace App.Recalc;

public class RecalcReport : ChangeReport
{
    public int Recalculated { get; set; }

    public int RecalculatedRooms { get; set; }

    public int RecalcSkipped { get; set; }

    public string Key { get; set; } = string.Empty;

    public bool StaleReported { get; set; }

    public List<string> Conflicts { get; } = new();

    public List<string> NotRecalculated { get; } = new();
}
