/*
 * Finds the Revit elements behind clash report items, then either selects them in the open
 * document or clips a per-user 3D view around them. Each action has a single-clash overload that
 * wraps the clash in a list and passes it to the group overload. Both group overloads go through
 * ResolveAll, which asks the ElementLocator for each participant by element id and source file.
 * Participants the caller lists as gone are skipped. ShowInModel can select only host-model
 * elements, so it explains linked, gone or unfound participants in its message. OpenClippedView
 * builds a box from the found elements and the report points, and can fall back to the points
 * alone. Every outcome is returned as a ClashActionResult that holds a message for the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.ClashManager.Models;
using AlraDex.Core;
using AlraDex.Core.Elements;
using ClashItem = ClashReporting.ClashResult;
using ClashParticipant = ClashReporting.ClashElement;

namespace AlraDex.ClashManager.Services
{
    /// <summary>
    /// Outcome of a clash action: Ok marks success and Message is the text to show. OpenClippedView
    /// returns Fail(null) when the user declines the point-only view.
    /// </summary>
    public class ClashActionResult
    {
        public bool Ok;
        public string Message;

        public static ClashActionResult Fail(string message) { return new ClashActionResult { Ok = false, Message = message }; }
        public static ClashActionResult Done(string message) { return new ClashActionResult { Ok = true, Message = message }; }
    }

    /// <summary>
    /// Работа с коллизиями в модели Revit: найти элементы, показать, подрезать вид.
    /// </summary>
    public static class ClashViewService
    {
        /// <summary>Префикс имени вида: отдельный вид на каждого пользователя.</summary>
        public const string ViewPrefix = "ZalviNex_";

        /// <summary>Имя вида: приставка + имя пользователя.</summary>
        public static string ViewNameFor(string user)
        {
            // A blank or null user name falls back to the operating system account name.
            string who = string.IsNullOrWhiteSpace(user) ? Environment.UserName : user.Trim();

            // символы имени вида Revit запрещает
            foreach (char ch in new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' })
            {
                // Each forbidden character becomes '-', so user "a:b" gives the view name
                // "ZalviNex_a-b".
                who = who.Replace(ch, '-');
            }
            return ViewPrefix + who;
        }

        /// <summary>Показать элементы коллизии (или всей группы) и выделить их в окне Revit.</summary>
        public static ClashActionResult ShowInModel(
            UIDocument uidoc,
            ClashItem item,
            ElementLocator locator,
            ICollection<ClashParticipant> gone = null,
            string goneText = null,
            string missing = null)
        {
            // A null clash becomes a null list, which the group overload rejects with its "no open
            // model" message.
            return ShowInModel(uidoc, item == null ? null : new List<ClashItem> { item },
                               locator, gone, goneText, missing);
        }

        public static ClashActionResult ShowInModel(
            UIDocument uidoc,
            IList<ClashItem> items,
            ElementLocator locator,
            ICollection<ClashParticipant> gone = null,
            string goneText = null,
            string missing = null)
        {
            // A null or empty list of clashes gets the same message as a missing document.
            if (uidoc == null || items == null || items.Count == 0)
            {
                return ClashActionResult.Fail("Нет открытой модели.");
            }

            // Участники, что не нашлись ни в модели, ни в связях: их и называем в сообщении.
            var missed = new HashSet<ClashParticipant>();
            // ResolveAll adds a participant to missed only when the locator returns null. Gone
            // participants are skipped before lookup, so they never land in missed.
            List<LocatedElement> ok = ResolveAll(items, locator, gone, missed);

            if (ok.Count == 0)
            {
                // When nothing was found and every participant with an id is gone, the caller's
                // goneText is used, or else the default gone message. It adds a hint to use Find
                // if any clash has a report point. Otherwise NotFoundMessage tells a missing-id
                // export apart from a wrong open file.
                return ClashActionResult.Fail(AllGone(items, gone)
                    ? (goneText ?? GoneMessage(items, null, closedWorksets: false)) + (items.Any(i => i != null && i.HasPoint) ? " Нажмите «Найти»: вид подрежется по точке из отчёта." : string.Empty)
                    : NotFoundMessage(items));
            }

            // Host element ids are counted distinct because one element can take part in several
            // clashes of a group. Linked results are counted without that dedup.
            int own = ok.Where(r => !r.InLink).Select(r => r.Element.Id).Distinct().Count();
            int lnk = ok.Count(r => r.InLink);

            // Об элементе, которого нет, говорим только когда коллизия была одна.
            bool single = items.Count == 1 && items[0] != null;
            // The reason for an unshown participant is built only for a single clash; group
            // messages give only counts.
            string absent = single ? NotShown(items[0], gone, missed, missing) : null;

            // Linked elements cannot be selected in the host document, so this fails before
            // ShowAndSelect is called. The wording depends on whether exactly one element was
            // found.
            if (own == 0)
            {
                // Все найденные лежат в связях: выделить в этой модели нельзя.
                return ClashActionResult.Fail(
                    (single && ok.Count == 1 ? "Элемент лежит в связанной модели: выделить его в этой модели нельзя. " : "Элементы лежат в связанных моделях: выделить их в этой модели нельзя. ") +
                    (absent != null ? absent + " " : string.Empty) +
                    "Нажмите «Найти»: вид с подрезкой покажет место коллизии.");
            }

            // The whole located list, linked entries included, is passed on. A non-null return is
            // an error text.
            string error = ElementViewService.ShowAndSelect(uidoc, ok);
            if (error != null)
            {
                return ClashActionResult.Fail("Не удалось показать: " + error);
            }

            if (!single)
            {
                return ClashActionResult.Done("Показано элементов: " + own + " (коллизий: " + items.Count + ")" +
                    (lnk > 0 ? "; часть лежит в связях." : "."));
            }
            if (absent != null)
            {
                return ClashActionResult.Done("Показан один элемент коллизии. " + absent);
            }
            // A single clash where nothing is reported absent but only one element was found, for
            // example when the other participant has no element id in the report.
            if (ok.Count < 2)
            {
                return ClashActionResult.Done("Показан элемент коллизии.");
            }
            // Two found elements. If lnk is above zero, one of the pair came from a link.
            return ClashActionResult.Done(lnk > 0 ? "Показаны оба элемента, один из них лежит в связи." : "Показаны оба элемента.");
        }

        /// <summary>Какого из участников показать не удалось, и по какой причине.</summary>
        public static string NotShown(ClashItem item, ICollection<ClashParticipant> gone, ICollection<ClashParticipant> missed, string missing)
        {
            // Checks the first participant, then the second, and returns the reason for the first
            // one that is unshown. Within a participant, gone is checked before missed. A
            // non-empty missing text replaces the default gone wording, and a period is appended
            // in both cases.
            foreach (bool first in new[] { true, false })
            {
                ClashParticipant p = first ? item.FirstParticipant : item.SecondParticipant;
                // Participants without an element id were never looked up, so no reason is
                // reported for them.
                if (p == null || !p.ElementId.HasValue) continue;

                if (gone != null && gone.Contains(p))
                {
                    return (string.IsNullOrEmpty(missing) ? (first ? "Первого" : "Второго") + " элемента нет в модели" : missing) + ".";
                }
                if (missed != null && missed.Contains(p))
                {
                    return (first ? "Первый" : "Второй") + " элемент не нашёлся ни в модели, ни в её связях.";
                }
            }
            return null;
        }

        /// <summary>Создать/обновить 3D-вид на пользователя с подрезкой по коллизии.</summary>
        /// <param name="gone">Участники группы, которых в модели уже нет: их бокс в подрезку не вкладываем.</param>
        public static ClashActionResult OpenClippedView(
            UIDocument uidoc,
            ClashItem item,
            ElementLocator locator,
            ClashManagerSettings settings,
            System.Func<bool> confirmPointOnly = null,
            ICollection<ClashParticipant> gone = null)
        {
            return OpenClippedView(uidoc, item == null ? null : new List<ClashItem> { item },
                                   locator, settings, confirmPointOnly, gone);
        }

        public static ClashActionResult OpenClippedView(
            UIDocument uidoc,
            IList<ClashItem> items,
            ElementLocator locator,
            ClashManagerSettings settings,
            System.Func<bool> confirmPointOnly = null,
            ICollection<ClashParticipant> gone = null)
        {
            if (uidoc == null || uidoc.Document == null)
            {
                return ClashActionResult.Fail("Нет открытой модели.");
            }
            if (items == null || items.Count == 0)
            {
                return ClashActionResult.Fail("Нет коллизий для подрезки.");
            }

            // No missed collection is passed here. Participants that are not found just add
            // nothing to the box.
            List<LocatedElement> located = ResolveAll(items, locator, gone);
            // The box joins the host boxes of found elements with the report points. The margin is
            // in millimetres and is 500 when there are no settings.
            BoundingBoxXYZ box = ElementViewService.BuildBox(
                located.Select(r => r.HostBox),
                Points(items),
                settings != null ? settings.BoxMarginMm : 500);

            // A null box is read as "nothing found and no report point", as the message says.
            if (box == null)
            {
                return ClashActionResult.Fail("Не от чего строить подрезку: элементы не нашлись, а точки коллизии в отчёте нет.");
            }

            // The user is asked only when no element was found but the points still gave a box.
            // Declining returns a failure with no message.
            if (located.Count == 0 && confirmPointOnly != null && !confirmPointOnly())
            {
                return ClashActionResult.Fail(null);
            }

            string name = ViewNameFor(settings != null ? settings.UserName : null);
            // Isolation is on by default without settings. When it is off, null is passed instead
            // of the located elements.
            bool isolate = settings == null || settings.HideOthers;
            // The view name comes from the settings user or the account name, so each user has a
            // separate clipped view.
            string error = ElementViewService.Clip(uidoc, name, box, isolate ? located : null);
            if (error != null)
            {
                return ClashActionResult.Fail(error);
            }
            if (located.Count == 0)
            {
                // The plural is built by appending to "по точке": three clashes give "по точкам
                // коллизий: 3", and one clash gives "по точке коллизии".
                return ClashActionResult.Done("Вид «" + name + "» подрезан по точке" + (items.Count > 1 ? "ам коллизий: " + items.Count : " коллизии") + ": сами элементы в модели не нашлись.");
            }

            string scope = items.Count > 1 ? "по группе (коллизий: " + items.Count + ")" : "по коллизии";
            return ClashActionResult.Done("Вид «" + name + "» подрезан " + scope + (isolate ? " с изоляцией элементов." : "."));
        }

        /// <summary>
        /// Все найденные участники выбранных коллизий, по порядку.
        /// Участники, которых не нашлось ни в модели, ни в связях,
        /// собираются в <paramref name="missed"/>.
        /// </summary>
        private static List<LocatedElement> ResolveAll(
            IList<ClashItem> items,
            ElementLocator locator,
            ICollection<ClashParticipant> gone,
            ICollection<ClashParticipant> missed = null)
        {
            // A missing locator or list yields an empty result, which callers treat as "nothing
            // found".
            var result = new List<LocatedElement>();
            if (items == null || locator == null)
            {
                return result;
            }

            foreach (ClashItem item in items)
            {
                if (item == null) continue;
                // Results follow the order of clashes and then of participants. A participant
                // without an element id is skipped and not counted as missed.
                foreach (ClashParticipant p in item.Participants)
                {
                    if (p == null || !p.ElementId.HasValue) continue;
                    if (gone != null && gone.Contains(p)) continue;

                    LocatedElement where = locator.Locate(p.ElementId.Value, p.SourceFile);
                    if (where != null)
                    {
                        result.Add(where);
                    }
                    else if (missed != null)
                    {
                        missed.Add(p);
                    }
                }
            }
            return result;
        }

        /// <summary>Все участники выбранных коллизий лежат в <paramref name="gone"/>.</summary>
        public static bool AllGone(IList<ClashItem> items, ICollection<ClashParticipant> gone)
        {
            // A null or empty gone collection always gives false, so the default path is "not
            // found" rather than "gone".
            if (items == null || gone == null || gone.Count == 0)
            {
                return false;
            }
            // any keeps clashes with no id-bearing participants from counting as all gone. Two
            // such clashes return false, not true.
            bool any = false;
            foreach (ClashItem item in items)
            {
                if (item == null) continue;
                foreach (ClashParticipant p in item.Participants)
                {
                    if (p == null || !p.ElementId.HasValue) continue;
                    // One participant with an id that is not in gone settles the answer as false.
                    if (!gone.Contains(p)) return false;
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// where replaces the default "в модели" wording. closedWorksets adds a hint about closed
        /// worksets.
        /// </summary>
        public static string GoneMessage(IList<ClashItem> items, string where, bool closedWorksets)
        {
            return (items != null && items.Count > 1 ? "Элементов этих коллизий нет " : "Элементов этой коллизии нет ") +
                   (string.IsNullOrEmpty(where) ? "в модели" : where) + "." +
                   (closedWorksets ? " Возможно, они лежат в закрытых рабочих наборах." : string.Empty);
        }

        /// <summary>Точки коллизий, у которых она есть в отчёте.</summary>
        private static List<XYZ> Points(IList<ClashItem> items)
        {
            var points = new List<XYZ>();
            // A null list is treated as empty, so the result is an empty point list.
            foreach (ClashItem item in items ?? new List<ClashItem>())
            {
                if (item != null && item.HasPoint)
                {
                    // Report coordinates go into XYZ as they are, with no unit conversion in this
                    // method.
                    points.Add(new XYZ(item.PointX, item.PointY, item.PointZ));
                }
            }
            return points;
        }

        private static string NotFoundMessage(IList<ClashItem> items)
        {
            ClashItem item = items != null && items.Count > 0 ? items[0] : null;

            if (item == null)
            {
                return "Нет коллизий.";
            }
            // If no clash has an id on either participant, the export lacks the id column, so the
            // message points to re-exporting the report rather than to the open model.
            bool anyIds = items.Any(i => i != null && (i.FirstParticipant.ElementId.HasValue || i.SecondParticipant.ElementId.HasValue));
            string what = items.Count > 1 ? "Элементы коллизий" : "Элементы коллизии";

            if (!anyIds)
            {
                return "В отчёте нет Id элементов: включите в Navisworks столбец с идентификатором объекта и выгрузите отчёт заново.";
            }

            // Names the source file of the first clash's first participant, then of its second
            // participant, and otherwise a generic "other model".
            return what + " не нашлись ни в этой модели, ни в её связях. " +
                   "Скорее всего открыт не тот файл: коллизия из «" + (item.FirstParticipant.SourceFile ?? item.SecondParticipant.SourceFile ?? "другой модели") + "».";
        }
    }
}
