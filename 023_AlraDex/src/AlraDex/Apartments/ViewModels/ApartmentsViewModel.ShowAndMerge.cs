/*
 * Turns checked apartment rows into sets of Revit rooms, shows them in the model, lets the user
 * pick an apartment by clicking a room, and merges apartments under one ID or into multi-level
 * groups. A row's rooms are gathered by RoomsOf, widened through ApartmentIndex to every room
 * sharing an apartment ID, and de-duplicated by Flatten before ShowRooms selects and zooms to
 * them. Both merge commands follow the same order: refuse locked rows, call SyncSource, resolve
 * room sets, validate purpose and the level-count parameter, ask for confirmation, then run
 * ApartmentEdits.MergeGroups through RunEdit and pass the resulting keys to SettleEdited. All of
 * them share _doc, _uidoc, Settings, _activeSource and _lastSelection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;

namespace AlraDex.Apartments.ViewModels
{
    /// <summary>Квартирография.</summary>
    public partial class ApartmentsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        /// <summary>Какие помещения соответствуют каждой строке — полные группы (при совпадающих ID это одна и та же квартира),
        /// если анализ выполнен, иначе — лишь собственные помещения строки.</summary>
        private List<IList<Room>> ApartmentRoomSets(IList<ApartmentRowViewModel> rows)
        {
            // The list holds one entry per row, in row order; with no document or no rows it stays
            // empty.
            List<IList<Room>> result = new List<IList<Room>>();
            if (_doc == null || rows == null || rows.Count == 0)
            {
                return result;
            }
            string idParam = Settings.ParamName("id");
            // The rows' own rooms are widened by ApartmentIndex.Expand and grouped by the trimmed
            // value of the "id" parameter, matched with the current culture; rooms whose ID is
            // blank are left out of every group.
            Dictionary<string, List<Room>> byId = ApartmentIndex.Expand(_doc, RoomsOf(rows), Settings)
                .Select(r => new { Room = r, Id = (ParamService.GetText(r, idParam) ?? string.Empty).Trim() })
                .Where(x => x.Id.Length > 0)
                .GroupBy(x => x.Id, StringComparer.CurrentCulture)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Room).ToList(), StringComparer.CurrentCulture);
            foreach (ApartmentRowViewModel row in rows)
            {
                List<Room> set;
                // The lookup uses the row's Model.Key. If no ID group has that key, the row falls
                // back to its own rooms only.
                if (!byId.TryGetValue(row.Model.Key, out set))
                {
                    set = RoomsOf(new[] { row });
                }
                if (row.IsConflictPart)
                {
                    // квартира с такой ID уже оформлена на другом уровне — трогаем только её помещения на своём уровне
                    HashSet<ElementId> levels = new HashSet<ElementId>(RoomsOf(new[] { row }).Select(r => r.LevelId));
                    // Example: a row whose rooms lie on level 2, in a group spanning levels 1 and
                    // 2, keeps only the level 2 rooms of that group.
                    set = set.Where(r => levels.Contains(r.LevelId)).ToList();
                }
                // Entries stay aligned with rows by index, and MergeMultiLevel relies on sets[i]
                // belonging to rows[i].
                result.Add(set);
            }
            return result;
        }

        /// <summary>Помещения отмеченных квартир — полные группы (при совпадающих ID), иначе лишь собственные.</summary>
        private List<IList<Room>> CalcRoomSets(IList<ApartmentRowViewModel> rows)
        {
            List<IList<Room>> result = new List<IList<Room>>();
            if (_doc == null || rows == null || rows.Count == 0)
            {
                return result;
            }
            // Conflict parts are not passed to BuildApartments; at the assignment of entries below
            // they fall back to the rooms stored in the row.
            List<ApartmentRowViewModel> calculable = rows.Where(r => !r.IsConflictPart).ToList();
            Dictionary<string, ApartmentEntry> expanded = new Dictionary<string, ApartmentEntry>(StringComparer.CurrentCulture);
            if (calculable.Count > 0)
            {
                ISet<string> groupless;
                foreach (ApartmentEntry entry in ApartmentIndex.BuildApartments(_doc, RoomsOf(calculable), Settings, _activeSource, out groupless))
                {
                    // Assigning through the indexer means a later entry with the same key replaces
                    // an earlier one rather than throwing.
                    expanded[entry.Key] = entry;
                }
            }
            foreach (ApartmentRowViewModel row in rows)
            {
                IList<RoomEntry> entries;
                ApartmentEntry full;
                entries = !row.IsConflictPart && expanded.TryGetValue(row.Model.Key, out full) ? full.Rooms : row.Model.Rooms;
                // Stored ElementIds are resolved against the document, and any that no longer
                // exist or are not rooms are dropped.
                result.Add(entries.Select(e => _doc.GetElement(e.Id) as Room).Where(r => r != null).ToList());
            }
            return result;
        }

        /// <summary>Помещения квартир: их собственные помещения с тем же ID — без зеркальной обстройки.</summary>
        private List<Room> RoomsOf(IEnumerable<ApartmentRowViewModel> rows)
        {
            List<Room> result = new List<Room>();
            if (_doc == null)
            {
                return result;
            }
            // Rooms of all rows go into a single list. A room listed under two rows appears twice
            // here, and no ID expansion happens.
            foreach (RoomEntry entry in rows.SelectMany(r => r.Model.Rooms))
            {
                Room room = _doc.GetElement(entry.Id) as Room;
                if (room != null)
                {
                    result.Add(room);
                }
            }
            return result;
        }

        /// <summary>
        /// Merges room sets into one list, keeping the first occurrence of each ElementId in its
        /// original order and skipping nulls.
        /// </summary>
        private static List<Room> Flatten(IEnumerable<IList<Room>> sets)
        {
            HashSet<ElementId> seen = new HashSet<ElementId>();
            List<Room> result = new List<Room>();
            foreach (Room room in sets.SelectMany(s => s))
            {
                if (room != null && seen.Add(room.Id))
                {
                    result.Add(room);
                }
            }
            return result;
        }

        /// <summary>Не более max названий через запятую, остаток — числом, — для сообщений.</summary>
        private static string Names(IEnumerable<ApartmentRowViewModel> rows, int max = 8)
        {
            List<string> all = rows.Select(r => r.ShortName).ToList();
            string text = string.Join(", ", all.Take(max));
            // Example: with 10 rows and max 8, the text is the first 8 short names followed by " и
            // ещё 2".
            if (all.Count > max)
            {
                text = text + " и ещё " + (all.Count - max).ToString(CultureInfo.CurrentCulture);
            }
            return text;
        }

        /// <summary>Есть ли в выборке заблокированные квартиры. Их не запускают в операцию.</summary>
        private bool RefuseLocked(IList<ApartmentRowViewModel> rows)
        {
            // Returns true after showing the message, and every caller stops at that point, so no
            // locked row ever reaches an edit.
            List<ApartmentRowViewModel> locked = rows.Where(r => r.Locked).ToList();
            if (locked.Count == 0)
            {
                return false;
            }
            TelretiaDialog.Message(OwnerWindow,
                "Среди отмеченных есть заблокированные квартиры: " + Names(locked) + "." + Environment.NewLine +
                "Снимите блокировку или уберите их из отмеченных.", "AlraDex: Квартирография");
            return true;
        }

        /// <summary>Готов ли в проекте параметр «Количество уровней квартиры» — без него многоуровневость не собрать.</summary>
        private bool LevelParameterReady(IEnumerable<Room> rooms)
        {
            string name = Settings.ParamName("levelCount");
            // Only the first non-null room is checked, on the assumption that all rooms share the
            // same parameter binding. An empty sequence leaves parameter null, so the message is
            // shown.
            Room room = rooms.FirstOrDefault(r => r != null);
            Parameter parameter = room == null ? null : room.LookupParameter(name);
            // A parameter that exists but is read-only counts as missing, because merging has to
            // write it.
            if (parameter != null && !parameter.IsReadOnly)
            {
                return true;
            }
            TelretiaDialog.Message(OwnerWindow,
                "В проекте нет параметра «" + name + "»: без него квартира на нескольких уровнях выглядит как две квартиры с одним ID, и расчёт её пропускает. " +
                "Создайте недостающие параметры в разделе «Параметры».", "AlraDex: Квартирография");
            return false;
        }

        /// <summary>
        /// A missing purpose becomes an empty string, which MergeChecked reports as "не заполнено".
        /// </summary>
        private string RoomPurpose(Room room)
        {
            return (ParamService.GetText(room, Settings.ParamName("purpose")) ?? string.Empty).Trim();
        }

        /// <summary>Показать квартиру: помещения её группы, а если их не нашлось — помещения из набора строки.</summary>
        private void ShowApartment(ApartmentRowViewModel row)
        {
            if (row == null || _uidoc == null)
            {
                return;
            }
            // If group resolution yields nothing, the ids stored in the row are used as they are,
            // even when they no longer resolve to rooms.
            List<ElementId> ids = Flatten(ApartmentRoomSets(new[] { row })).Select(r => r.Id).ToList();
            if (ids.Count == 0)
            {
                ids = row.Model.Rooms.Select(r => r.Id).ToList();
            }
            ShowRooms(ids, "Показана квартира " + row.ShortName);
        }

        /// <summary>Показать все отмеченные квартиры.</summary>
        private void ShowChecked()
        {
            List<ApartmentRowViewModel> rows = CheckedRows();
            if (rows.Count == 0)
            {
                return;
            }
            List<ElementId> ids = Flatten(ApartmentRoomSets(rows)).Select(r => r.Id).ToList();
            // The room count is taken after Flatten, so rooms shared between rows are counted
            // once.
            ShowRooms(ids, "Показаны квартиры: " + rows.Count.ToString(CultureInfo.CurrentCulture) + ", помещений " + ids.Count.ToString(CultureInfo.CurrentCulture));
        }

        /// <summary>Выделить и показать помещения в модели.</summary>
        private void ShowRooms(IList<ElementId> ids, string done)
        {
            // An empty id list does nothing, with no message and no selection change.
            if (_uidoc == null || ids == null || ids.Count == 0)
            {
                return;
            }
            try
            {
                // Selection is set before ShowElements zooms to it. _lastSelection is then filled
                // from the selection as Revit reports it back, and Say runs only if all of these
                // calls succeed.
                _uidoc.Selection.SetElementIds(ids);
                _uidoc.ShowElements(ids);
                _lastSelection = SelectionSignature(_uidoc.Selection.GetElementIds());
                Say(done);
            }
            catch (Exception ex)
            {
                // Any Revit exception is turned into readable text by RevitErrors.Explain and
                // shown; it is not rethrown.
                TelretiaDialog.Message(OwnerWindow, RevitErrors.Explain(ex), "AlraDex: Квартирография");
            }
        }

        /// <summary>Выбрать помещение квартиры в модели — список подсвечивает её.</summary>
        private void PickApartment()
        {
            if (_uidoc == null || _doc == null)
            {
                return;
            }
            // The picker accepts only elements in the Rooms category. An error is reported, while
            // a cancelled or unchanged pick ends silently.
            ModelPicker.PickResult picked = ModelPicker.Pick(OwnerWindow, _uidoc, "Выберите помещение квартиры",
                new ModelPicker.CategoryFilter(new[] { BuiltInCategory.OST_Rooms }));
            if (!string.IsNullOrEmpty(picked.Error))
            {
                TelretiaDialog.Message(OwnerWindow, picked.Error, "AlraDex: Квартирография");
                return;
            }
            if (picked.Cancelled || !picked.Changed)
            {
                return;
            }
            string idParam = Settings.ParamName("id");
            List<Room> rooms = new List<Room>();
            // The whole current selection is read after the pick, so several selected rooms can
            // contribute; rooms with a blank apartment ID are skipped.
            foreach (ElementId id in _uidoc.Selection.GetElementIds())
            {
                Room room = _doc.GetElement(id) as Room;
                if (room != null && !string.IsNullOrWhiteSpace(ParamService.GetText(room, idParam)))
                {
                    rooms.Add(room);
                }
            }
            if (rooms.Count == 0)
            {
                TelretiaDialog.Message(OwnerWindow, "У выбранного помещения нет идентификатора квартиры. Если сбор ещё не выполнен, выполните его.", "AlraDex: Квартирография");
                return;
            }
            // Expand widens the picked rooms to every room sharing their IDs, and that wider set
            // is what gets highlighted.
            List<ElementId> ids = ApartmentIndex.Expand(_doc, rooms, Settings).Select(r => r.Id).ToList();
            if (ids.Count == 0)
            {
                TelretiaDialog.Message(OwnerWindow, "Помещений с этим идентификатором в модели не нашлось.", "AlraDex: Квартирография");
                return;
            }
            ShowRooms(ids, "Выделена квартира: помещений " + ids.Count.ToString(CultureInfo.CurrentCulture));
            // The list is told about the picked rooms only, not the expanded set.
            FollowModelSelection(rooms.Select(r => r.Id).ToList());
        }

        /// <summary>Объединить отмеченные квартиры в одну (модификация): всем помещениям вписывается общий ID.</summary>
        private void MergeChecked()
        {
            List<ApartmentRowViewModel> rows = CheckedRows();
            // Merging needs at least two checked rows; otherwise the command does nothing.
            if (rows.Count < 2 || _doc == null)
            {
                return;
            }
            if (RefuseLocked(rows))
            {
                return;
            }
            // SyncSource runs before room sets are resolved, so the sets and the later edit are
            // built after it.
            SyncSource();
            List<Room> rooms = Flatten(ApartmentRoomSets(rows));
            if (rooms.Count == 0)
            {
                return;
            }
            // квартиры разного назначения нельзя закрепить одним ID
            List<string> purposes = rooms.Select(RoomPurpose).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (purposes.Count > 1)
            {
                TelretiaDialog.Message(OwnerWindow,
                    "Объединить можно только квартиры одного назначения. У отмеченных квартир назначения: " + string.Join(", ", purposes.Select(p => p.Length == 0 ? "не заполнено" : "«" + p + "»")) + ".",
                    "AlraDex: Квартирография");
                return;
            }
            List<string> levels = rooms.Select(r => ApartmentScope.LevelName(_doc, r)).Distinct(StringComparer.CurrentCulture).ToList();
            // The common key is computed before asking, so the confirmation can show the ID every
            // room will receive.
            string merged = ApartmentEdits.CommonKey(rooms, Settings);
            // When rooms span several levels, the level-count parameter must be writable and a
            // separate multi-level confirmation is asked instead of the plain one.
            if (levels.Count > 1)
            {
                if (!LevelParameterReady(rooms))
                {
                    return;
                }
                if (!TelretiaDialog.Confirm(OwnerWindow,
                    "Отмеченные квартиры на разных уровнях: " + string.Join(", ", levels) + "." + Environment.NewLine +
                    "Объединить их в одну квартиру с ID «" + merged + "»?", "AlraDex: Квартирография"))
                {
                    return;
                }
            }
            else if (!TelretiaDialog.Confirm(OwnerWindow, "Объединить квартир: " + rows.Count.ToString(CultureInfo.CurrentCulture) + "? Все помещения получат ID «" + merged + "».", "AlraDex: Квартирография"))
            {
                return;
            }
            // All rooms are passed as one group, so MergeGroups produces a single key, which is
            // read back as r.Key for the message and for SettleEdited.
            EditResult result = RunEdit(
                () => ApartmentEdits.MergeGroups(_doc, new List<IList<Room>> { rooms }, Settings, _activeSource),
                r => "Квартиры (" + rows.Count.ToString(CultureInfo.CurrentCulture) + ") объединены в одну с ID «" + r.Key + "».",
                r => "Объединено: " + rows.Count.ToString(CultureInfo.CurrentCulture),
                true);
            // A null result from RunEdit skips SettleEdited.
            if (result != null)
            {
                SettleEdited(result, new[] { result.Key });
            }
        }

        /// <summary>Объединить квартиры на разных уровнях одного назначения, пересекающиеся в плане, в многоуровневые (модификация).</summary>
        private void MergeMultiLevel()
        {
            List<ApartmentRowViewModel> rows = CheckedRows();
            if (rows.Count < 2 || _doc == null)
            {
                return;
            }
            if (RefuseLocked(rows))
            {
                return;
            }
            SyncSource();
            // sets[i] matches rows[i], and each candidate below carries i as its Tag to keep that
            // link through pairing.
            List<IList<Room>> sets = ApartmentRoomSets(rows);
            if (!LevelParameterReady(Flatten(sets)))
            {
                return;
            }
            List<MultiLevelCandidate> candidates = new List<MultiLevelCandidate>();
            for (int i = 0; i < rows.Count; i++)
            {
                candidates.Add(ApartmentEdits.Candidate(_doc, rows[i].Model.Key, rows[i].ShortName, sets[i], Settings, i));
            }
            MultiLevelPlan plan = MultiLevelPairing.Plan(candidates);
            // Unpaired and mixed candidates are used only to decide whether the no-pair
            // explanation is added to the question.
            List<MultiLevelCandidate> leftover = plan.Unpaired.Concat(plan.Mixed).ToList();
            // Without any group, nothing is edited and the message explains why no pair was found.
            if (plan.Groups.Count == 0)
            {
                TelretiaDialog.Message(OwnerWindow,
                    "Среди отмеченных нет пар: квартиры одного назначения на разных уровнях, которые пересекаются в плане. Отметьте квартиры обоих уровней." + NoPairText(plan),
                    "AlraDex: Квартирография");
                return;
            }
            StringBuilder question = new StringBuilder();
            question.Append("Объединить в многоуровневые: " + plan.Groups.Count.ToString(CultureInfo.CurrentCulture) + "?" + Environment.NewLine);
            // At most 10 groups are listed. Example: with 13 groups, 10 lines are followed by "и
            // ещё 3".
            foreach (MultiLevelGroup group in plan.Groups.Take(10))
            {
                question.Append(group).Append(": ID «").Append(group.Key).Append("», уровней ")
                    .Append(group.LevelCount.ToString(CultureInfo.CurrentCulture)).AppendLine();
            }
            if (plan.Groups.Count > 10)
            {
                question.Append("и ещё ").Append((plan.Groups.Count - 10).ToString(CultureInfo.CurrentCulture)).AppendLine();
            }
            if (leftover.Count > 0)
            {
                // TrimStart drops the leading whitespace of the no-pair text, because it follows a
                // line break here.
                question.Append(NoPairText(plan).TrimStart());
            }
            if (!TelretiaDialog.Confirm(OwnerWindow, question.ToString().TrimEnd(), "AlraDex: Квартирография"))
            {
                return;
            }
            // Each group's rooms are the sets of its members, looked up by Tag and flattened so
            // that rooms shared between members are written once.
            List<IList<Room>> groups = plan.Groups.Select(g => (IList<Room>)Flatten(g.Members.Select(m => sets[(int)m.Tag]))).ToList();
            // All groups are merged in one MergeGroups call, and the final message combines
            // counts, group details and unpaired candidates.
            EditResult result = RunEdit(
                () => ApartmentEdits.MergeGroups(_doc, groups, Settings, _activeSource),
                r => "Объединено в многоуровневые: " + plan.Groups.Count.ToString(CultureInfo.CurrentCulture)
                    + " (квартир " + plan.Groups.Sum(g => g.Members.Count).ToString(CultureInfo.CurrentCulture) + ")."
                    + GroupsText(plan) + NoPairText(plan),
                r => "Многоуровневых: " + plan.Groups.Count.ToString(CultureInfo.CurrentCulture),
                true);
            if (result != null)
            {
                // Every planned group's key goes to SettleEdited, not only r.Key.
                SettleEdited(result, plan.Groups.Select(g => g.Key));
            }
        }
    }
}
