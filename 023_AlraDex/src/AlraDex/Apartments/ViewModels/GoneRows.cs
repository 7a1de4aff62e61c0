using AlraDex.Core.Watch;
using System.Collections.Generic;

namespace AlraDex.Apartments.ViewModels
{
    // Строка списка в резерве удалённых
    public sealed class GoneRow<TRow> where TRow : class
    {
        public GoneRow(TRow row, bool selected, IEnumerable<long> rooms)
        {
            Row = row;
            Selected = selected;
            // The ids are copied into a new set, so later changes to the caller's sequence do not
            // affect the row.
            Rooms = rooms == null ? null : new HashSet<long>(rooms);
        }

        public TRow Row { get; }
        public bool Selected { get; }

        // Id помещений строки; null — без проверки помещений
        public HashSet<long> Rooms { get; }

        public bool SameRooms(ICollection<long> rooms)
        {
            // Any shared room is enough to count as the same, and null matches only null.
            return Rooms == null ? rooms == null : rooms != null && Rooms.Overlaps(rooms);
        }
    }

    // Резерв строк удалённых элементов для их возврата
    public static class GoneRows
    {
        public static RowReserve<TKey, GoneRow<TRow>> Reserve<TKey, TRow>(IEqualityComparer<TKey> comparer)
            where TRow : class
        {
            // The reserve is limited to 1000 rows; what RowReserve does beyond that is decided
            // there.
            return new RowReserve<TKey, GoneRow<TRow>>(1000, comparer);
        }

        // Строка по ключу, если её помещения пересекаются с данными
        public static GoneRow<TRow> TakeSame<TKey, TRow>(this RowReserve<TKey, GoneRow<TRow>> reserve, TKey key,
            ICollection<long> rooms) where TRow : class
        {
            GoneRow<TRow> row;
            // TryTake removes the row even when the rooms don't match, so in that case the row is
            // dropped, not kept.
            return reserve == null || reserve.Count == 0 || !reserve.TryTake(key, out row) || row == null
                || !row.SameRooms(rooms) ? null : row;
        }

        // Строка по ключу, если в ней есть это помещение; иначе она остаётся в резерве
        public static GoneRow<TRow> TakeByRoom<TKey, TRow>(this RowReserve<TKey, GoneRow<TRow>> reserve, TKey key,
            long room) where TRow : class
        {
            GoneRow<TRow> row;
            if (reserve == null || reserve.Count == 0 || !reserve.TryTake(key, out row) || row == null)
                return null;
            // A row without a room set never matches here, and it goes back into the reserve.
            if (row.Rooms != null && row.Rooms.Contains(room))
                return row;
            // Kept again so a later call with another room can still claim it.
            reserve.Keep(key, row);
            return null;
        }
    }
}
