using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using App.Localization;
using SpaceRecord = AlraDex.Apartments.Models.RoomPrint;

namespace Apartments.Core
{
    /// <summary>
    /// Запоминает принятую подпись каждой квартиры и отмечает квартиры, чья подпись с тех пор изменилась.
    /// </summary>
    public sealed class StaleTrackingCache
    {
        /// <summary>
        /// Once this many apartments are remembered, the next new id clears all accepted signatures
        /// at once; stale marks are kept.
        /// </summary>
        public const int Capacity = 20000;

        readonly Dictionary<string, string> _settled = new Dictionary<string, string>(StringComparer.CurrentCulture);
        readonly HashSet<string> _stale = new HashSet<string>(StringComparer.CurrentCulture);

        /// <summary>Число устаревших квартир.</summary>
        public int Count => _stale.Count;

        /// <summary>Квартира отмечена как устаревшая.</summary>
        public bool ContainsStale(string id)
        {
            return id != null && _stale.Contains(id);
        }

        /// <summary>Идентификаторы устаревших квартир.</summary>
        public IEnumerable<string> Keys => _stale;

        /// <summary>
        /// Returns true only when the apartment already has an accepted signature and the new one
        /// differs. A first signature, or one equal to the accepted one, returns false and clears
        /// the stale mark.
        /// </summary>
        public bool SetValue(string id, string signature)
        {
            if (id == null)
            {
                return false;
            }
            signature = signature ?? string.Empty;
            // Clearing happens only for an id not yet remembered, so an update to a known
            // apartment never drops the history.
            if (!_settled.ContainsKey(id) && _settled.Count >= Capacity)
            {
                // Верхняя граница памяти: историю забываем целиком.
                _settled.Clear();
            }

            string approved;
            if (!_settled.TryGetValue(id, out approved))
            {
                // Первая подпись квартиры принимается как есть.
                _settled[id] = signature;
                _stale.Remove(id);
                return false;
            }

            // Signatures are compared ordinally, so a difference in case alone still marks the
            // apartment stale.
            if (string.Equals(approved, signature, StringComparison.Ordinal))
            {
                _stale.Remove(id);
                return false;
            }

            // Подпись отличается от принятой: принятую не перезаписываем, квартира остаётся устаревшей.
            _stale.Add(id);
            return true;
        }

        /// <summary>
        /// Unlike SetValue, this overwrites the accepted signature and clears the stale mark, so
        /// the current state becomes the new baseline.
        /// </summary>
        public void Set(string id, string signature)
        {
            if (id == null)
            {
                return;
            }
            if (!_settled.ContainsKey(id) && _settled.Count >= Capacity)
            {
                _settled.Clear();
            }
            _settled[id] = signature ?? string.Empty;
            _stale.Remove(id);
        }

        /// <summary>
        /// Оставляет среди устаревших только квартиры из переданного набора; без набора очищает их все.
        /// </summary>
        public void RetainKeys(ICollection<string> present)
        {
            if (_stale.Count == 0)
            {
                return;
            }
            if (present == null)
            {
                _stale.Clear();
                return;
            }
            // Membership is checked with the comparer of the passed collection, not with the
            // comparer of this cache.
            _stale.RemoveWhere(id => !present.Contains(id));
        }

        /// <summary>
        /// Очищает всё запомненное состояние.
        /// </summary>
        public void Reset()
        {
            _settled.Clear();
            _stale.Clear();
        }

        /// <summary>
        /// Подпись набора помещений: строки по возрастанию Id, числа в инвариантной культуре.
        /// </summary>
        public static string BuildReport(IEnumerable<SpaceRecord> apartments)
        {
            if (apartments == null)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            // Sorting by Id makes the signature independent of the input order, so the same rooms
            // in another order give equal text.
            foreach (SpaceRecord apartment in apartments.OrderBy(a => a.Id))
            {
                // Area is rounded to three decimals before formatting. Two areas that differ only
                // past the third decimal therefore give the same signature and do not mark the
                // apartment stale.
                sb.Append(apartment.Id.ToString(CultureInfo.InvariantCulture)).Append('|').Append(apartment.Purpose).Append('|').Append(apartment.Kind.ToString(CultureInfo.InvariantCulture)).Append('|').Append(apartment.Factor.ToString(StringTable.FactorFormat(), CultureInfo.InvariantCulture)).Append('|').Append(apartment.Mezzanine ? '1' : '0').Append('|').Append(Math.Round(apartment.Area, 3).ToString(StringTable.AreaFormat(), CultureInfo.InvariantCulture)).Append('|').Append(apartment.Level).Append('\n');
            }

            return sb.ToString();
        }
    }
}
