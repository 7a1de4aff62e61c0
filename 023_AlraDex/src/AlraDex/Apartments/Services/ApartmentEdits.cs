/*
 * Applies apartment edits to a Revit model by writing parameters on Room elements: merging room
 * groups into one apartment, recalculating, clearing apartment data, detaching rooms, entering
 * areas manually, and setting lock, factor and mezzanine flags. Parameter names are looked up
 * through settings.ParamName by a logical key such as "id" or "locked". Merge and detach run their
 * parameter writes in one transaction and then call Recalc, all inside a transaction group. If the
 * write commit fails the group is rolled back; otherwise it is assimilated into a single undo
 * step. Recalc rebuilds apartment entries from the rooms' id values, writes them through
 * CalcService, and records in the shared EditResult which keys were recalculated and which were
 * not.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using AlraDex.Core;
using AlraDex.Core.Elements;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Правки квартир в модели: объединение, пересчёт, удаление, снятие помещений, площади, блокировка, коэффициент и антресоль.
    /// Каждая правка выполняется одним действием Revit.
    /// </summary>
    public static class ApartmentEdits
    {
        #region Объединение

        /// <summary>
        /// Сводит каждую выбранную группу помещений в одну квартиру. Всем помещениям группы ставится общий идентификатор и число уровней
        /// группы, затем квартиры пересчитываются. Правка и пересчёт собираются в одну групповую транзакцию.
        /// </summary>
        public static EditResult MergeGroups(Document doc, IList<IList<Room>> groups, ApartmentsSettings settings, SourceSet source)
        {
            EditResult result = new EditResult();
            // Missing inputs return an empty result with zero counts and no failures; null and
            // empty groups are dropped before any transaction starts.
            if (doc == null || settings == null || groups == null) return result;
            List<IList<Room>> list = (from g in groups where g != null && g.Count > 0 select g).ToList();
            if (list.Count == 0) return result;

            string idParam = settings.ParamName("id");
            string levelParam = settings.ParamName("levelCount");

            // The group name only reflects how many groups are merged. A refusal to start the
            // group is recorded in result by StartGroup, which returns null so the next line
            // exits.
            using (TransactionGroup tg = StartGroup(doc, list.Count > 1 ? "AlraDex: объединение в многоуровневые" : "AlraDex: объединение квартир", result))
            {
                if (tg == null) return result;
                using (Transaction tx = ApiContext.Begin(doc, "AlraDex: объединение квартир"))
                {
                    foreach (IList<Room> g in list)
                    {
                        // Each group gets its own key, and result.Key keeps the first non-empty
                        // one, normally the key of the first group.
                        string key = CommonKey(g, settings);
                        if (string.IsNullOrEmpty(result.Key)) result.Key = key;
                        // Levels are counted as distinct LevelId values; rooms on levels A, A and
                        // B give 2, and that number is written to every room of the group.
                        int levels = LevelCount(g);
                        foreach (Room room in g)
                        {
                            bool changed = ParamService.Set(room, idParam, key, result);
                            // The non-short-circuit |= makes SetNumber run even when the id was
                            // already set, so a room counts once if either parameter changed.
                            changed |= ParamService.SetNumber(room, levelParam, levels, false, result);
                            if (changed) result.Rooms++;
                        }
                        // An apartment counts for every non-empty group, whether or not any of its
                        // rooms changed.
                        result.Apartments++;
                    }

                    string error;
                    if (!ApiContext.Commit(tx, out error))
                    {
                        // Rolling back the group undoes the whole edit. The returned Failed result
                        // replaces the counts gathered so far.
                        tg.RollBack();
                        return Failed("Revit отменил объединение, модель не изменена.", error);
                    }
                }

                // Recalc runs after the commit so ApartmentIndex reads the new shared ids. It gets
                // the rooms of all groups flattened into one list and adds its totals to the same
                // result.
                Recalc(
                    doc,
                    list.SelectMany(g => g).ToList(),
                    settings,
                    source,
                    result);

                // Assimilate merges the write and recalculation transactions into one undo entry.
                tg.Assimilate();
            }
            return result;
        }

        /// <summary>Ключ квартиры для объединения: берём у помещений с минимальным номером, чтобы выбор был стабилен.</summary>
        public static string CommonKey(IEnumerable<Room> rooms, ApartmentsSettings settings)
        {
            string idParam = settings.ParamName("id");
            // Rooms are ordered by element id number, so the lowest-numbered room with a non-empty
            // trimmed id decides the key. For example, rooms 120 (empty id) and 340 (id "K") give
            // "K". The settings object must not be null here.
            IEnumerable<Room> ordered = (rooms ?? Enumerable.Empty<Room>()).Where(r => r != null).OrderBy(r => r.Id.Number());
            foreach (Room r in ordered)
            {
                string key = (ParamService.GetText(r, idParam) ?? string.Empty).Trim();
                if (key.Length > 0) return key;
            }
            // When no room carries an id, a fresh key from AssemblyService is used.
            return AssemblyService.NewKey();
        }

        public static int LevelCount(IEnumerable<Room> rooms)
        {
            // Null rooms are ignored, and an empty or null input gives 0.
            return (rooms ?? Enumerable.Empty<Room>()).Where(r => r != null).Select(r => r.LevelId).Distinct().Count();
        }

        /// <summary>Кандидат для диалога объединения: имя, уровни помещений и их силуэты в плоскости вида.</summary>
        public static MultiLevelCandidate Candidate(Document doc, string key, string name, IList<Room> rooms, ApartmentsSettings settings, object tag)
        {
            // Name falls back to the key, then to an empty string. A null or empty room list
            // returns the candidate with only these fields filled.
            MultiLevelCandidate c = new MultiLevelCandidate
            {
                Key = key ?? string.Empty,
                Name = name ?? key ?? string.Empty,
                Tag = tag
            };
            if (rooms == null || rooms.Count == 0) return c;

            string purposeParam = settings.ParamName("purpose");
            // Purposes are compared ignoring case, and a blank purpose counts as a value of its
            // own. One room without purpose and one with "Living" therefore make MixedPurpose
            // true.
            HashSet<string> purposes = new HashSet<string>(System.StringComparer.CurrentCultureIgnoreCase);
            long minId = long.MaxValue;
            foreach (Room room in rooms)
            {
                if (room == null) continue;
                purposes.Add((ParamService.GetText(room, purposeParam) ?? string.Empty).Trim());
                c.Levels.Add(room.LevelId.Text());
                long id = room.Id.Number();
                // Only positive ids take part in the minimum. If there are none, MinRoomId becomes
                // 0 below.
                if (id > 0 && id < minId) minId = id;

                double[] outline = Outline(room);
                if (outline != null) c.Outlines.Add(outline);
            }

            c.MinRoomId = minId == long.MaxValue ? 0 : minId;
            c.MixedPurpose = purposes.Count > 1;
            // The purposes are joined in case-insensitive sorted order, so the text does not
            // depend on room order.
            c.Purpose = string.Join(", ", purposes.OrderBy(p => p, System.StringComparer.CurrentCultureIgnoreCase));
            return c;
        }

        /// <summary>Силуэт помещения в плоскости вида: самый большой его контур, иначе габарит.</summary>
        private static double[] Outline(Room room)
        {
            // The loop with the largest plan area wins. Loops whose area is zero or negative are
            // never chosen, which leads to the bounding-box fallback.
            List<CurveLoop> loops = RoomGeometry.Loops(room);
            CurveLoop best = null;
            double bestArea = 0;
            foreach (CurveLoop loop in loops)
            {
                double area = RoomGeometry.PlanArea(loop);
                if (area > bestArea) { bestArea = area; best = loop; }
            }

            if (best != null)
            {
                List<double> pts = new List<double>();
                foreach (Curve curve in best)
                {
                    IList<XYZ> tessellated;
                    // A curve that cannot be tessellated is skipped, and the outline is built from
                    // the rest.
                    try { tessellated = curve.Tessellate(); }
                    catch { continue; }
                    if (tessellated == null) continue;
                    // The last point of each curve is dropped because, in a closed CurveLoop, it
                    // coincides with the start of the next curve.
                    for (int i = 0; i < tessellated.Count - 1; i++)
                    {
                        pts.Add(tessellated[i].X);
                        pts.Add(tessellated[i].Y);
                    }
                }
                // Six coordinates, meaning three points, are the least that form a polygon.
                // Anything less falls back to the bounding box.
                if (pts.Count >= 6) return pts.ToArray();
            }

            BoundingBoxXYZ box = null;
            try { box = room.get_BoundingBox(null); }
            catch { box = null; }
            if (box == null) return null;
            // The box gives four x,y corner pairs in counter-clockwise order in plan, in the same
            // flat format as the loop outline.
            return new[] { box.Min.X, box.Min.Y, box.Max.X, box.Min.Y, box.Max.X, box.Max.Y, box.Min.X, box.Max.Y };
        }

        #endregion

        #region Пересчёт

        /// <summary>
        /// Пересчёт квартир по их помещениям. Если источник не задан, берётся источник по умолчанию.
        /// </summary>
        public static EditResult Recalculate(Document doc, IList<Room> rooms, ApartmentsSettings settings, SourceSet source)
        {
            EditResult result = new EditResult();
            if (doc == null || settings == null || rooms == null || rooms.Count == 0) return result;
            // Recalc adds to fields that start at zero in this fresh result. They are then copied
            // into Apartments, Rooms and Skipped so callers read the same fields as for other
            // edits.
            Recalc(doc, rooms, settings, source, result);
            result.Apartments = result.Recalculated;
            result.Rooms = result.RecalculatedRooms;
            result.Skipped += result.RecalcSkipped;
            return result;
        }

        /// <summary>
        /// Внутренний пересчёт: собирает квартиры, считает их и записывает итоги в переданный результат. Сам транзакций вокруг не строит,
        /// поэтому его можно звать из групповой транзакции вызывающего.
        ///
        /// Квартиры, которые не удалось пересчитать, попадают в <c>NotRecalculated</c>, в том числе заблокированные, если их расчёт
        /// выключен в настройках.
        /// </summary>
        private static void Recalc(Document doc, IList<Room> rooms, ApartmentsSettings settings, SourceSet source, EditResult result)
        {
            if (rooms == null || rooms.Count == 0) return;
            string idParam = settings.ParamName("id");

            // Keys are collected from the input rooms before the apartments are built. This lets
            // every key end up either recalculated or listed in NotRecalculated.
            HashSet<string> setKeys = new HashSet<string>(System.StringComparer.CurrentCulture);
            foreach (Room r in rooms)
            {
                string key = (ParamService.GetText(r, idParam) ?? string.Empty).Trim();
                if (key.Length > 0) setKeys.Add(key);
            }

            List<ApartmentEntry> apartments;
            ISet<string> rejected;
            // A null source is replaced by SourceSet.Default(). If building throws, every
            // collected key is reported as not recalculated.
            try { apartments = ApartmentIndex.BuildApartments(doc, rooms, settings, source ?? SourceSet.Default(), out rejected); }
            catch (System.Exception ex)
            {
                result.Failures.Add(RevitErrors.Line("Пересчёт квартир", ex));
                result.NotRecalculated.AddRange(setKeys);
                return;
            }

            // Keys rejected by the index are added to Conflicts once each, even across several
            // Recalc calls sharing one result.
            foreach (string k in rejected ?? new HashSet<string>())
            {
                if (!result.Conflicts.Contains(k)) result.Conflicts.Add(k);
            }

            // Every built apartment is first assumed recalculated. The checks below remove keys
            // whose write did not take effect.
            HashSet<string> recalculated = new HashSet<string>(apartments.Select(a => a.Key), System.StringComparer.CurrentCulture);

            if (apartments.Count > 0)
            {
                OperationResult calc;
                try { calc = CalcService.Write(doc, apartments, settings); }
                catch (System.Exception ex)
                {
                    result.Failures.Add(RevitErrors.Line("Пересчёт квартир", ex));
                    // Only keys not already listed are added, so NotRecalculated keeps no
                    // duplicates.
                    result.NotRecalculated.AddRange(setKeys.Where(k => !result.NotRecalculated.Contains(k)));
                    return;
                }

                foreach (string f in calc.Failures)
                    if (result.Failures.Count < 20) result.Failures.Add(f);
                foreach (string m in calc.MissingParameters) result.MissingParameters.Add(m);
                result.ApproxAreaRooms += calc.ApproxAreaRooms;
                result.ManualFactorRooms += calc.ManualFactorRooms;

                if (calc.Apartments == 0 && calc.Skipped == 0 && calc.Failures.Count > 0)
                {
                    // Расчёт ничего не записал и вернул ошибки: ни одна квартира не считается пересчитанной.
                    recalculated.Clear();
                }

                result.Recalculated += calc.Apartments;
                result.RecalculatedRooms += calc.Rooms;
                result.RecalcSkipped += calc.Skipped;

                if (calc.Skipped > 0)
                {
                    // Заблокированные квартиры расчёт пропустил: они остаются в старом состоянии.
                    foreach (ApartmentEntry a in apartments.Where(a => a.Locked && !settings.CalcLocked)) recalculated.Remove(a.Key);
                }
            }

            // Input keys that were never built, for example rejected ones, or that were removed
            // above, are added to NotRecalculated.
            foreach (string key in setKeys)
            {
                if (!recalculated.Contains(key) && !result.NotRecalculated.Contains(key)) result.NotRecalculated.Add(key);
            }
        }

        #endregion

        #region Удаление и снятие

        /// <summary>
        /// Удаление квартир: у помещений сбрасываются параметры квартиры, сами помещения остаются. Всё выполняется одной транзакцией.
        /// </summary>
        public static EditResult Delete(Document doc, IList<IList<Room>> apartments, ApartmentsSettings settings)
        {
            EditResult result = new EditResult();
            if (doc == null || settings == null || apartments == null || apartments.Count == 0) return result;

            // Deletion does not recalculate anything, so a single transaction is used without a
            // group.
            using (Transaction tx = ApiContext.Begin(doc, "AlraDex: удаление квартир"))
            {
                foreach (IList<Room> apartment in apartments.Where(a => a != null && a.Count > 0))
                {
                    foreach (Room room in apartment)
                    {
                        // A room counts only when Clear reports at least one changed value. The
                        // apartment is counted regardless.
                        if (ApartmentCleaner.Clear(room, settings, result, true, true) > 0) result.Rooms++;
                    }
                    result.Apartments++;
                }

                string error;
                if (!ApiContext.Commit(tx, out error))
                    return Failed("Revit отменил удаление квартир, модель не изменена.", error);
            }
            return result;
        }

        /// <summary>
        /// Снять помещения с квартиры: у них сбрасываются параметры квартиры, оставшиеся помещения квартир пересчитываются. Помещения
        /// заблокированных квартир не трогаются и учитываются как пропущенные.
        /// </summary>
        public static EditResult Detach(Document doc, IList<Room> rooms, ApartmentsSettings settings)
        {
            // When no source is given, the saved active source set is used.
            return Detach(doc, rooms, settings, settings != null ? SavedSource(settings) : null);
        }

        /// <remarks>
        /// Набор квартир расширяется до всех их помещений: по нему определяются заблокированные квартиры и помещения, которые после снятия
        /// остаются в квартирах и пересчитываются. Снятие и пересчёт собираются в одну групповую транзакцию.
        /// </remarks>
        public static EditResult Detach(Document doc, IList<Room> rooms, ApartmentsSettings settings, SourceSet source)
        {
            EditResult result = new EditResult();
            if (doc == null || settings == null || rooms == null || rooms.Count == 0) return result;

            string idParam = settings.ParamName("id");
            string lockedParam = settings.ParamName("locked");
            // The selection is expanded to all rooms of the apartments it touches. This is needed
            // to see locks set on other rooms and to find the rooms that stay behind.
            List<Room> expanded = ApartmentIndex.Expand(doc, rooms, settings);

            HashSet<string> locked = new HashSet<string>(System.StringComparer.CurrentCulture);
            foreach (Room r in expanded)
            {
                string key = KeyOf(r, idParam);
                // An apartment counts as locked if any of its rooms has the lock flag set.
                if (key.Length > 0 && ParamService.IsYes(r, lockedParam)) locked.Add(key);
            }

            List<Room> unlocked = new List<Room>();
            HashSet<string> affected = new HashSet<string>(System.StringComparer.CurrentCulture);
            HashSet<ElementId> detach = new HashSet<ElementId>();
            int skipped = 0;

            foreach (Room room in rooms)
            {
                // A room listed twice is handled once, because detach.Add returns false for a
                // repeated id.
                if (room == null || !detach.Add(room.Id)) continue;
                string key = KeyOf(room, idParam);
                // Rooms without an apartment id count as skipped but are not part of the
                // locked-room message.
                if (key.Length == 0) { result.Skipped++; continue; }

                if (locked.Contains(key) || ParamService.IsYes(room, lockedParam))
                {
                    result.Skipped++;
                    skipped++;
                    continue;
                }

                unlocked.Add(room);
                affected.Add(key);
            }

            if (skipped > 0)
                result.Failures.Add("Помещения заблокированных квартир не тронуты: " + skipped + ". Снимите блокировку, чтобы менять состав квартиры.");
            if (unlocked.Count == 0) return result;

            HashSet<ElementId> detachIds = new HashSet<ElementId>(unlocked.Select(r => r.Id));
            // Remaining rooms are those of the affected apartments that are not being detached.
            // Detaching room 2 from apartment K with rooms 1, 2 and 3 leaves 1 and 3 to be
            // recalculated; detaching all of them leaves nothing to recalculate.
            List<Room> remaining = expanded.Where(r => !detachIds.Contains(r.Id) && affected.Contains(KeyOf(r, idParam))).ToList();

            using (TransactionGroup tg = StartGroup(doc, "AlraDex: убрать из квартиры", result))
            {
                if (tg == null) return result;

                using (Transaction tx = ApiContext.Begin(doc, "AlraDex: убрать из квартиры"))
                {
                    foreach (Room room in unlocked)
                    {
                        if (ApartmentCleaner.Clear(room, settings, result, true, false) > 0) result.Rooms++;
                    }

                    string error;
                    if (!ApiContext.Commit(tx, out error))
                    {
                        tg.RollBack();
                        return Failed("Revit отменил правку, модель не изменена.", error);
                    }
                }

                // Apartments here is the number of distinct apartments that lost rooms, and it is
                // set before Recalc adds its own totals.
                result.Apartments = affected.Count;
                Recalc(doc, remaining, settings, source, result);
                tg.Assimilate();
            }

            // Affected apartments that Recalc could not recalculate still hold old totals. Up to
            // five keys are listed, so 7 stale keys give five keys followed by "и ещё 2".
            List<string> stale = result.NotRecalculated.Where(affected.Contains).ToList();
            if (stale.Count > 0)
            {
                result.Failures.Add("Число помещений квартиры изменилось: пересчитайте её ("
                    + string.Join(", ", stale.Take(5)) + (stale.Count > 5 ? " и ещё " + (stale.Count - 5) : "") + ").");
                result.StaleReported = true;
            }
            return result;
        }

        private static string KeyOf(Room room, string idParam)
        {
            return (ParamService.GetText(room, idParam) ?? string.Empty).Trim();
        }

        /// <summary>Сохранённый источник: активный по настройкам, иначе первый сохранённый, иначе источник по умолчанию.</summary>
        private static SourceSet SavedSource(ApartmentsSettings settings)
        {
            List<SourceSet> saved = SourceStore.Load();
            // The active source is matched by name ignoring case. If there is no match, the first
            // saved set or the default is used.
            return saved.FirstOrDefault(s => string.Equals(s.Name, settings.ActiveSource, System.StringComparison.CurrentCultureIgnoreCase))
                ?? saved.FirstOrDefault() ?? SourceSet.Default();
        }

        #endregion

        #region Ввод вручную

        /// <summary>
        /// Площади квартиры вручную: каждое значение записывается в параметр, имя которого берётся из настроек по ключу, у всех помещений
        /// выбранных квартир.
        /// </summary>
        public static EditResult SetAreas(Document doc, IList<IList<Room>> apartments, IList<KeyValuePair<string, double>> values, ApartmentsSettings settings)
        {
            EditResult result = new EditResult();
            if (doc == null || settings == null || apartments == null || values == null || values.Count == 0) return result;

            // Each logical key is turned into a real parameter name once, before the transaction.
            List<KeyValuePair<string, double>> physical = values
                .Select(v => new KeyValuePair<string, double>(settings.ParamName(v.Key), v.Value)).ToList();

            using (Transaction tx = ApiContext.Begin(doc, "AlraDex: площади квартир вручную"))
            {
                foreach (IList<Room> apartment in apartments.Where(a => a != null && a.Count > 0))
                {
                    bool pieceChanged = false;
                    foreach (Room room in apartment)
                    {
                        bool changed = false;
                        foreach (KeyValuePair<string, double> v in physical)
                            changed |= ParamService.SetNumber(room, v.Key, v.Value, true, result);
                        if (changed)
                        {
                            result.Rooms++;
                            pieceChanged = true;
                        }
                    }
                    // Unlike merge and delete, an apartment counts only if at least one of its
                    // rooms actually changed.
                    if (pieceChanged) result.Apartments++;
                }

                string error;
                if (!ApiContext.Commit(tx, out error))
                    return Failed("Revit отменил запись площадей, модель не изменена.", error);
            }
            return result;
        }

        /// <summary>Блокировка одной квартиры: параметр блокировки ставится у всех её помещений.</summary>
        public static OperationResult SetLock(Document doc, IList<Room> rooms, bool locked, ApartmentsSettings settings)
        {
            // A single apartment is wrapped in a one-element list. A null room list becomes null
            // and returns an empty result.
            return SetLock(doc, rooms != null ? new List<IList<Room>> { rooms } : null, locked, settings);
        }

        /// <summary>
        /// Блокировка квартир пачкой: параметр блокировки ставится у всех помещений каждой квартиры. Одна транзакция на весь набор.
        /// </summary>
        public static OperationResult SetLock(Document doc, IList<IList<Room>> apartments, bool locked, ApartmentsSettings settings)
        {
            OperationResult result = new OperationResult();
            if (doc == null || settings == null || apartments == null || apartments.Count == 0) return result;

            string lockedParam = settings.ParamName("locked");
            using (Transaction tx = ApiContext.Begin(doc, locked ? "AlraDex: заблокировать квартиру" : "AlraDex: разблокировать квартиру"))
            {
                foreach (IList<Room> apartment in apartments.Where(a => a != null && a.Count > 0))
                {
                    bool apartmentChanged = false;
                    foreach (Room room in apartment)
                    {
                        if (ParamService.SetYesNo(room, lockedParam, locked, result))
                        {
                            result.Rooms++;
                            apartmentChanged = true;
                        }
                    }
                    if (apartmentChanged) result.Apartments++;
                }

                string error;
                if (!ApiContext.Commit(tx, out error))
                    return new OperationResult { Failures = { ApiContext.RolledBack("Revit отменил запись, модель не изменена.", error) } };
            }
            return result;
        }

        /// <summary>
        /// A NaN factor means clearing the manual factor: the factor value is left alone and the
        /// manual flag is set to false. The settings object is not checked for null here.
        /// </summary>
        public static OperationResult SetFactor(Document doc, Room room, double factor, ApartmentsSettings settings)
        {
            OperationResult result = new OperationResult();
            if (doc == null || room == null) return result;

            string factorParam = settings.ParamName("factor");
            string manualParam = settings.ParamName("factorManual");
            bool manual = !double.IsNaN(factor);

            using (Transaction tx = ApiContext.Begin(doc, "AlraDex: коэффициент помещения"))
            {
                // && short-circuits, so SetNumber is called only for a real factor, while the flag
                // below is written in both cases.
                bool changed = manual && ParamService.SetNumber(room, factorParam, factor, false, result);
                changed |= ParamService.SetYesNo(room, manualParam, manual, result);
                if (changed) result.Rooms++;

                string error;
                if (!ApiContext.Commit(tx, out error))
                    return new OperationResult { Failures = { ApiContext.RolledBack("Revit отменил запись, модель не изменена.", error) } };
            }

            // The check runs after the commit. It reports a written factor whose manual flag
            // parameter does not exist on the room.
            if (manual && room.LookupParameter(manualParam) == null)
            {
                // Без флага ручного коэффициента расчёт перезапишет значение по матрице.
                result.Failures.Add("В проекте нет параметра «" + manualParam + "». Коэффициент записан, но расчёт вернёт его по матрице. Создайте недостающие параметры в разделе «Параметры».");
            }

            return result;
        }

        /// <summary>
        /// Every room in the list gets the same mezzanine value in one transaction, and only rooms
        /// whose value changed are counted.
        /// </summary>
        public static OperationResult SetMezzanine(Document doc, IList<Room> rooms, bool value, ApartmentsSettings settings)
        {
            OperationResult result = new OperationResult();
            if (doc == null || rooms == null || rooms.Count == 0) return result;

            string mezzanineParam = settings.ParamName("mezzanine");
            using (Transaction tx = ApiContext.Begin(doc, "AlraDex: антресоль"))
            {
                foreach (Room room in rooms)
                {
                    if (ParamService.SetYesNo(room, mezzanineParam, value, result)) result.Rooms++;
                }

                string error;
                if (!ApiContext.Commit(tx, out error))
                    return new OperationResult { Failures = { ApiContext.RolledBack("Revit отменил запись, модель не изменена.", error) } };
            }
            return result;
        }

        #endregion

        #region Общее

        /// <summary>Групповая транзакция правки. Сбой ставит причину в результат и не продолжает правку.</summary>
        private static TransactionGroup StartGroup(Document doc, string name, OperationResult result)
        {
            TransactionGroup tg = ApiContext.StartGroup(doc, name);
            if (tg != null) return tg;
            // The refusal reason from ApiContext is preferred. The generic text is used only when
            // none is available.
            result.Failures.Add(ApiContext.Refusal ?? "Revit не дал начать правку модели, модель не изменена. Повторите действие. Если отказ повторяется, закройте окно и запустите инструмент заново, набранные настройки сохранятся в пресете.");
            return null;
        }

        private static EditResult Failed(string what, string reason)
        {
            // The result carries only the rollback message and RolledBack = true, with all counts
            // left at zero.
            return new EditResult { RolledBack = true, Failures = { ApiContext.RolledBack(what, reason) } };
        }

        #endregion
    }
}
