using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Заявка группы квартир на номера уровней под своим ключом.
    /// </summary>
    public sealed class KeyClaim
    {
        /// <summary>
        /// The key is trimmed here, so claims whose keys differ only by surrounding spaces land in
        /// the same slot. An empty key is refused by both TryClaim and TryJoin.
        /// </summary>
        public KeyClaim(string key, long order, IEnumerable<long> levels, bool outside)
        {
            Key = (key ?? string.Empty).Trim();
            Order = order;
            // Duplicate levels collapse, so counts below are of distinct levels. A null sequence
            // gives an empty claim.
            Levels = new HashSet<long>(levels ?? Enumerable.Empty<long>());
            Outside = outside;
        }

        /// <summary>Ключ группы.</summary>
        public string Key { get; }

        /// <summary>Место группы в очереди: её наименьший Order.</summary>
        public long Order { get; }

        /// <summary>Номера её уровней.</summary>
        public HashSet<long> Levels { get; }

        /// <summary>Заявка снаружи (true) или изнутри (false).</summary>
        public bool Outside { get; }

        /// <summary>Принята ли заявка при <see cref="KeyBook.Resolve"/>.</summary>
        public bool Kept { get; set; }
    }

    /// <summary>
    /// Книга уровней: какие номера уровней заняты каждым ключом.
    /// </summary>
    public sealed class KeyBook
    {
        private readonly Func<string, int> _limit;
        /// <summary>
        /// Keys are compared with the current culture, so lookups here follow the same equality as
        /// LoneRooms.Held and Attach.
        /// </summary>
        private readonly Dictionary<string, HashSet<long>> _slots =
            new Dictionary<string, HashSet<long>>(StringComparer.CurrentCulture);

        public KeyBook(Func<string, int> limit)
        {
            // Without a limit function, every key is limited to 1.
            _limit = limit ?? (_ => 1);
        }

        /// <summary>Разбирает заявки по очереди Order, при равном Order —
        /// сначала внутренние, и отмечает принятые.</summary>
        public void Resolve(IEnumerable<KeyClaim> claims)
        {
            // OrderBy is stable, so claims with equal Order and side keep their input order.
            // Inside claims go before outside ones at the same Order, so an inside group wins a
            // contested key.
            foreach (KeyClaim claim in claims
                .OrderBy(c => c.Order).ThenBy(c => c.Outside ? 1 : 0))
                claim.Kept = TryClaim(claim);
        }

        /// <summary>Занять уровни под ключом: новый ключ получает их сразу;
        /// пересечение с уже занятыми уровнями ключа — отказ; расширение
        /// допускается в пределах лимита ключа.</summary>
        public bool TryClaim(KeyClaim claim)
        {
            // A claim without a key is never recorded and never counts as kept.
            if (claim == null || claim.Key.Length == 0) return false;

            HashSet<long> levels;
            if (!_slots.TryGetValue(claim.Key, out levels))
            {
                // The first claim for a key is stored without any limit check, so it may hold more
                // levels than the limit allows.
                _slots[claim.Key] = new HashSet<long>(claim.Levels);
                return true;
            }
            // Sharing even one level with the key's recorded levels refuses the whole claim;
            // nothing is partly recorded.
            if (levels.Overlaps(claim.Levels)) return false;
            // The first argument is the number of levels after the union. The limit is raised to
            // the current count, so a key that already exceeds its limit is measured against its
            // own size, not the smaller limit.
            if (!RoomClusters.LevelsAllowed(levels.Count + claim.Levels.Count(l => !levels.Contains(l)),
                    Math.Max(_limit(claim.Key), levels.Count)))
                return false;
            levels.UnionWith(claim.Levels);
            return true;
        }

        /// <summary>Присоединение к уже записанному ключу: без записи — отказ;
        /// без новых уровней — согласие; расширение — в пределах лимита
        /// ключа.</summary>
        public bool TryJoin(KeyClaim claim)
        {
            if (claim == null || claim.Key.Length == 0) return false;

            HashSet<long> levels;
            // Joining never creates a key; only TryClaim does.
            if (!_slots.TryGetValue(claim.Key, out levels)) return false;

            // Unlike TryClaim, overlapping levels are allowed here. Only levels not yet recorded
            // count. For example, recorded {1,2} and claim {2,3} gives extra 1 and a new total of
            // 3.
            int extra = claim.Levels.Count(l => !levels.Contains(l));
            if (extra == 0) return true;
            if (!RoomClusters.LevelsAllowed(levels.Count + extra, Math.Max(_limit(claim.Key), levels.Count))) return false;
            levels.UnionWith(claim.Levels);
            return true;
        }

        /// <summary>Сколько номеров диапазона записать: для нового ключа —
        /// весь диапазон, если он отличается от записанного; для
        /// существующего — только если диапазон больше одного и больше
        /// записанного.</summary>
        public static int LevelsToWrite(int span, int recorded, bool newKey)
        {
            // A zero or negative span writes nothing.
            if (span < 1) return 0;
            // For example, a new key with span 3 and recorded 3 writes 0; with recorded 2 it
            // writes 3.
            if (newKey) return span == recorded ? 0 : span;
            // For example, an existing key with span 1 writes nothing, and span 4 with recorded 4
            // writes nothing.
            if (span <= 1 || span <= recorded) return 0;
            return span;
        }
    }

    /// <summary>
    /// Одиночные квартиры между группами и присоединение к группам по ключу.
    /// </summary>
    public static class LoneRooms
    {
        /// <summary>Одиночкой — группа из одной квартиры, не касающейся двери.</summary>
        public static bool IsLone(int count, bool touched)
        {
            return count == 1 && !touched;
        }

        /// <summary>Досылка одиночек: каждая — в группу того же этажа, у которой
        /// есть квартира с тем же ключом. Предпочтение — группе, чей итоговый
        /// ключ <paramref name="keyAfter"/> совпадает с ключом одиночки, затем —
        /// группе с меньшим Order. Неприсоединённые одиночки возвращаются,
        /// присоединённые добавляются в <paramref name="attached"/>.</summary>
        public static List<T> Attach<T>(List<List<T>> groups,
            IEnumerable<T> lone, Func<T, string> keyBefore,
            Func<T, long> level, Func<T, long> order,
            Func<List<T>, string> keyAfter, ICollection<T> attached)
        {
            var rest = new List<T>();
            if (lone == null) return rest;

            // Group sizes are fixed before any lone room is added. Rooms attached during this loop
            // therefore never make their group match a later lone room.
            List<int> sizes = groups == null
                ? new List<int>() : groups.Select(g => g != null ? g.Count : 0).ToList();

            foreach (T room in lone)
            {
                string key = KeyOf(keyBefore, room);
                List<T> target = null;
                bool live = false;
                long targetOrder = long.MaxValue;

                // A lone room without a key always stays in the returned list.
                if (key.Length > 0 && groups != null)
                {
                    long lv = level(room);
                    for (int k = 0; k < groups.Count; k++)
                    {
                        List<T> general = groups[k];
                        if (general == null || sizes[k] == 0) continue;
                        // Only the members present before attaching are looked at; see the sizes
                        // snapshot above.
                        List<T> part = general.Take(sizes[k]).ToList();
                        if (!part.Any(r => level(r) == lv)) continue;
                        if (!part.Any(r => string.Equals(KeyOf(keyBefore, r), key, StringComparison.CurrentCulture))) continue;

                        // The group's final key is trimmed before comparing, so a null key counts
                        // as empty and never matches.
                        bool is_live = string.Equals((keyAfter(general) ?? string.Empty).Trim(),
                            key, StringComparison.CurrentCulture);
                        // The group's rank is its smallest Order among the original members.
                        long partOrder = part.Min(order);
                        // A group whose final key matches always beats one whose key doesn't.
                        // Among groups with the same match state, the smaller Order wins. On equal
                        // Order the earlier group is kept.
                        if (target != null && !((!live || is_live) && (live != is_live || partOrder < targetOrder))) continue;
                        target = general;
                        live = is_live;
                        targetOrder = partOrder;
                    }
                }

                if (target == null) rest.Add(room);
                else
                {
                    target.Add(room);
                    if (attached != null) attached.Add(room);
                }
            }

            return rest;
        }

        /// <summary>Претенденты на присоединение: квартиры, чей ключ занят
        /// (<paramref name="held"/>), группируются по уровню и ключу; прочие
        /// уходят в <paramref name="free"/>. Группы упорядочены по наименьшему
        /// Order.</summary>
        public static List<List<T>> Joiners<T>(IEnumerable<T> pending,
            Func<T, string> keyBefore, Func<T, long> level, Func<T, long> order,
            ISet<string> held, List<T> free)
        {
            var joiners = new List<List<T>>();
            if (pending == null) return joiners;

            // The token joins level and key, so the same key on two levels forms two joiner
            // groups.
            var live = new Dictionary<string, List<T>>(StringComparer.Ordinal);
            foreach (T room in pending)
            {
                string key = KeyOf(keyBefore, room);
                if (key.Length == 0 || held == null || !held.Contains(key))
                {
                    if (free != null) free.Add(room);
                    continue;
                }

                // Invariant formatting keeps the level part of the token free of culture-specific
                // digits or signs.
                string token = level(room).ToString(
                    System.Globalization.CultureInfo.InvariantCulture)
                    + "|" + key;
                List<T> group;
                if (!live.TryGetValue(token, out group))
                {
                    group = new List<T>();
                    live[token] = group;
                    joiners.Add(group);
                }
                group.Add(room);
            }

            // Every group here has at least one room, so Min is defined.
            return joiners.OrderBy(g => g.Min(order)).ToList();
        }

        /// <summary>Занятые ключи: итоговые ключи групп плюс ключи,
        /// переданные снаружи.</summary>
        public static HashSet<string> Held<T>(IEnumerable<List<T>> groups,
            Func<List<T>, string> keyAfter, IEnumerable<string> outside)
        {
            var held = new HashSet<string>(StringComparer.CurrentCulture);
            if (groups != null && keyAfter != null)
                held.UnionWith(groups.Select(keyAfter)
                    .Where(k => k != null && k.Length > 0));
            // Outside keys are added as given, without trimming or dropping empty ones.
            if (outside != null) held.UnionWith(outside);
            return held;
        }

        /// <summary>Присоединение претендентов по книге: для каждого ещё не
        /// обработанного ключа внешние квартиры заявляют свои уровни, книга
        /// разбирает заявки, затем каждая группа претендентов пытается
        /// присоединиться. Возвращает результат для каждой группы.</summary>
        public static List<bool> Join<T>(IList<List<T>> joiners,
            Func<T, string> keyBefore, Func<T, long> level,
            Func<T, long> order, Func<string, IEnumerable<T>> outside,
            KeyBook book, ISet<string> processed)
        {
            var result = new List<bool>();
            // No joiners gives an empty list. A missing book gives false for every group, keeping
            // one result per joiner.
            if (joiners == null || joiners.Count == 0) return result;
            if (book == null) return joiners.Select(_ => false).ToList();

            var claims = new List<KeyClaim>();
            foreach (string ckey in joiners
                    .Select(g => KeyOf(keyBefore, g[0]))
                    .Distinct(StringComparer.CurrentCulture))
            {
                // With a shared processed set, each key's outside claims are filed only once
                // across calls. The key is still joined below.
                if (processed != null && !processed.Add(ckey)) continue;
                IEnumerable<T> routed = outside == null ? null : outside(ckey);

                // Outside rooms make one claim per level, each ranked by the smallest Order on
                // that level. This lets a single level be refused on its own.
                foreach (var claimed in (routed ?? Enumerable.Empty<T>())
                        .GroupBy(level))
                    claims.Add(new KeyClaim(ckey,
                        claimed.Min(order), new[] { claimed.Key }, outside: true));
            }

            // Outside claims are resolved before any joiner tries, so joiners only extend what the
            // book already holds.
            book.Resolve(claims);

            // Results follow the joiners' order, one per group. A key refused or never claimed
            // makes TryJoin return false.
            foreach (var g in joiners)
                result.Add(book.TryJoin(new KeyClaim(KeyOf(keyBefore, g[0]),
                    g.Min(order), g.Select(level), outside: false)));
            return result;
        }

        /// <summary>Ключ квартиры, пустой при пустом keyBefore.</summary>
        private static string KeyOf<T>(Func<T, string> keyBefore, T room)
        {
            // A null function or a null key both give an empty string. The key is trimmed,
            // matching KeyClaim.
            return (keyBefore != null ? (keyBefore(room) ?? string.Empty) : string.Empty).Trim();
        }

        /// <summary>Отсеивание одиночек из групп: одиночки уходят в
        /// <paramref name="lone"/>, пустые группы отбрасываются. Возвращает
        /// исходные индексы оставшихся групп.</summary>
        public static List<int> Split<T>(List<List<T>> groups,
            Func<T, bool> touched, List<T> lone)
        {
            var rest = new List<List<T>>();
            var kept = new List<int>();
            if (groups == null) return kept;
            for (int k = 0; k < groups.Count; k++)
            {
                List<T> group = groups[k];
                if (group == null || group.Count == 0) continue;
                // The touched callback is only called for one-room groups.
                if (IsLone(group.Count, group.Count == 1 && touched != null && touched(group[0])))
                {
                    if (lone != null) lone.Add(group[0]);
                    continue;
                }
                rest.Add(group);
                kept.Add(k);
            }
            // The list is rebuilt in place. The returned indices map each remaining group to its
            // position before the call.
            groups.Clear();
            groups.AddRange(rest);
            return kept;
        }
    }
}
