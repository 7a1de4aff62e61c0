/*
 * Turns clash results into a selection of the clashing elements in the open model, or into a new
 * view bounded by a box around them. It returns an OperationResult2 whose Ok flag and message
 * describe the outcome. CreateClashReport and CreateClashView both begin with ResolveParticipants,
 * which maps each participant that has an element id to a ResolvedElement through the given
 * resolver and skips excluded ones. The result then goes to ViewBuilder, either for selecting or
 * for building the box and view. The single-clash methods only wrap one clash in a list. Messages
 * are joined from StringTable fragments, and helper methods pick the wording when nothing or only
 * part of a clash resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.ClashManager.Models;
using Strings;

namespace ClashReporting
{
    /// <summary>
    /// Selects the elements of clashes in the model, or builds a boxed view
    /// around them, and describes the outcome for the user.
    /// </summary>
    public static class ClashReporter
    {
        public const string ViewPrefix = "ZalviNex_";

        /// <summary>
        /// Uses Environment.UserName when the given name is blank and otherwise trims it. Each
        /// listed punctuation character becomes '-', and StringTable.GetString349() goes in front,
        /// so " a:b|c " becomes "a-b-c" before the prefix.
        /// </summary>
        public static string BuildViewName(string userName)
        {
            string name = string.IsNullOrWhiteSpace(userName) ? Environment.UserName : userName.Trim();
            foreach (char c in new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' })
            {
                name = name.Replace(c, '-');
            }
            return StringTable.GetString349() + name;
        }

        /// <summary>
        /// A null clash becomes a null list, which CreateClashReport rejects with the same message
        /// it gives for a missing document.
        /// </summary>
        public static OperationResult2 CreateSingleClashReport(UIDocument uiDoc, ClashResult clash, ElementResolver resolver,
            ICollection<ClashElement> excluded = null, string excludedTitle = null, string excludedNote = null)
        {
            List<ClashResult> clashes = clash != null ? new List<ClashResult> { clash } : null;
            return CreateClashReport(uiDoc, clashes, resolver, excluded, excludedTitle, excludedNote);
        }

        /// <summary>
        /// Selects the host-model elements that take part in the given clashes and reports the
        /// result. Excluded participants are left out of the selection, and the optional title and
        /// note replace the default wording when exclusion explains the outcome.
        /// </summary>
        public static OperationResult2 CreateClashReport(UIDocument uiDoc, IList<ClashResult> clashes, ElementResolver resolver,
            ICollection<ClashElement> excluded = null, string excludedTitle = null, string excludedNote = null)
        {
            if (uiDoc == null || clashes == null || clashes.Count == 0)
                return OperationResult2.Failure(StringTable.GetString350());

            // ResolveParticipants fills this with every non-excluded participant whose id the
            // resolver could not find; it only feeds the single-clash status text.
            var missing = new HashSet<ClashElement>();
            List<ResolvedElement> resolved = ResolveParticipants(clashes, resolver, excluded, missing);
            // With nothing resolved, the message separates two causes. When every participant with
            // an id is excluded, it uses excludedTitle or a BuildTitle title, plus a note if any
            // clash carries a point. Otherwise DescribeUnresolved explains why elements were not
            // found.
            if (resolved.Count == 0)
            {
                return OperationResult2.Failure(AllParticipantsExcluded(clashes, excluded)
                    ? (excludedTitle ?? BuildTitle(clashes, null, false))
                      + (clashes.Any(c => c != null && c.HasPoint) ? StringTable.GetString351() : string.Empty)
                    : DescribeUnresolved(clashes));
            }

            // Host elements are counted by distinct id, so a wall in two clashes counts once,
            // while link elements are counted per resolved entry. For clashes (wall 10, pipe 20)
            // and (wall 10, linked beam), hostCount is 2 and linkCount is 1.
            int hostCount = resolved.Where(e => !e.InLink).Select(e => e.Element.Id).Distinct().Count();
            int linkCount = resolved.Count(e => e.InLink);
            // Status is worked out only for a lone non-null clash; a multi-clash run gives no
            // per-participant details.
            bool single = clashes.Count == 1 && clashes[0] != null;
            string status = single ? DescribeParticipantStatus(clashes[0], excluded, missing, excludedNote) : null;

            // When every resolved element lies in a link, nothing in the host model can be
            // selected, so the call fails. The opening wording differs when the single clash
            // resolved just one element, and any status text is inserted before the closing
            // fragment.
            if (hostCount == 0)
            {
                return OperationResult2.Failure(
                    (single && resolved.Count == 1 ? StringTable.GetString353() : StringTable.GetString352())
                    + (status != null ? status + StringTable.GetString52() : string.Empty)
                    + StringTable.GetString354());
            }

            // SelectElements gives null on success or error text, which is appended to a fixed
            // lead-in.
            string error = ViewBuilder.SelectElements(uiDoc, resolved);
            if (error != null)
                return OperationResult2.Failure(StringTable.GetString355() + error);

            // For several clashes, the message gives the distinct host count and the clash count,
            // and adds a note only when link elements were also found.
            if (!single)
            {
                return OperationResult2.Success(StringTable.GetString356() + hostCount.ToString()
                    + StringTable.GetString357() + clashes.Count.ToString()
                    + StringTable.GetString358()
                    + (linkCount > 0 ? StringTable.GetString359() : StringTable.GetString260()));
            }
            // For one clash, an excluded or missing participant is reported ahead of the
            // count-based wording.
            if (status != null)
                return OperationResult2.Success(StringTable.GetString360() + status);
            // Reached when only one participant resolved and the other was absent or had no
            // element id, since excluded or missing ones would already have produced a status.
            if (resolved.Count < 2)
                return OperationResult2.Success(StringTable.GetString361());
            return OperationResult2.Success(linkCount > 0 ? StringTable.GetString363() : StringTable.GetString362());
        }

        /// <summary>
        /// Checks the first participant and then the second, and returns text for the first one
        /// that is excluded or, failing that, missing. For each participant, exclusion is tested
        /// before absence. A non-empty excludedNote replaces the built exclusion wording. Returns
        /// null when neither participant qualifies. The clash must not be null, because its
        /// participants are read directly.
        /// </summary>
        public static string DescribeParticipantStatus(ClashResult clash, ICollection<ClashElement> excluded,
            ICollection<ClashElement> missing, string excludedNote)
        {
            foreach (bool first in new[] { true, false })
            {
                ClashElement participant = first ? clash.FirstParticipant : clash.SecondParticipant;
                // Participants without an id are skipped here just as in ResolveParticipants, so
                // they never produce a status.
                if (participant == null || !participant.ElementId.HasValue) continue;

                if (excluded != null && excluded.Contains(participant))
                {
                    return (string.IsNullOrEmpty(excludedNote)
                               ? (first ? StringTable.GetString364() : StringTable.GetString37()) + StringTable.GetString365()
                               : excludedNote)
                           + StringTable.GetString260();
                }
                if (missing != null && missing.Contains(participant))
                {
                    return (first ? StringTable.GetString367() : StringTable.GetString366()) + StringTable.GetString368();
                }
            }
            return null;
        }

        /// <summary>
        /// Wraps the clash the same way as CreateSingleClashReport: a null clash becomes a null
        /// list and fails the empty-list check.
        /// </summary>
        public static OperationResult2 CreateSingleClashView(UIDocument uiDoc, ClashResult clash, ElementResolver resolver,
            ClashManagerSettings settings, Func<bool> confirmEmpty = null, ICollection<ClashElement> excluded = null)
        {
            List<ClashResult> clashes = clash != null ? new List<ClashResult> { clash } : null;
            return CreateClashView(uiDoc, clashes, resolver, settings, confirmEmpty, excluded);
        }

        /// <summary>
        /// The box covers the host bounding boxes of the resolved elements and the clash points,
        /// with the settings' BoxMarginMm passed to BuildBox (500 mm without settings). A view
        /// named by BuildViewName is then created, showing only the resolved elements unless
        /// HideOthers is off.
        /// </summary>
        public static OperationResult2 CreateClashView(UIDocument uiDoc, IList<ClashResult> clashes, ElementResolver resolver,
            ClashManagerSettings settings, Func<bool> confirmEmpty = null, ICollection<ClashElement> excluded = null)
        {
            // A missing document and an empty clash list get different failure messages here,
            // while CreateClashReport uses one message for both.
            if (uiDoc == null || uiDoc.Document == null)
                return OperationResult2.Failure(StringTable.GetString350());
            if (clashes == null || clashes.Count == 0)
                return OperationResult2.Failure(StringTable.GetString369());

            // Missing participants are not collected here, because the view message does not
            // report them.
            List<ResolvedElement> resolved = ResolveParticipants(clashes, resolver, excluded, null);
            BoundingBoxXYZ box = ViewBuilder.BuildBox(
                resolved.Select(e => e.HostBox),
                ClashPoints(clashes),
                settings != null ? settings.BoxMarginMm : 500.0);
            // With no resolved element, only the clash points go to BuildBox; a null box fails the
            // call.
            if (box == null)
                return OperationResult2.Failure(StringTable.GetString370());

            // When a callback is given, an empty view needs confirmation, and declining yields a
            // failure with a null message. Without a callback, the empty view is created without
            // asking.
            if (resolved.Count == 0 && confirmEmpty != null && !confirmEmpty())
                return OperationResult2.Failure(null);

            string viewName = BuildViewName(settings != null ? settings.UserName : null);
            // Without settings, other elements are hidden.
            bool hideOthers = settings == null || settings.HideOthers;
            // Null is passed in place of the element list when other elements stay visible.
            string error = ViewBuilder.CreateView(uiDoc, viewName, box, hideOthers ? resolved : null);
            if (error != null)
                return OperationResult2.Failure(error);

            // An empty view is reported with the clash count when there are several clashes.
            if (resolved.Count == 0)
            {
                return OperationResult2.Success(StringTable.GetString371() + viewName + StringTable.GetString372()
                    + (clashes.Count > 1 ? StringTable.GetString374() + clashes.Count.ToString() : StringTable.GetString373())
                    + StringTable.GetString375());
            }

            string scope = clashes.Count > 1
                ? StringTable.GetString377() + clashes.Count.ToString() + StringTable.GetString358()
                : StringTable.GetString376();
            // Each distinct non-null CopiesNote becomes a fragment with its first letter
            // upper-cased, so "two copies found" becomes "Two copies found", framed by the
            // GetString52 and GetString260 fragments.
            IEnumerable<string> notes = resolved
                .Select(e => e.CopiesNote)
                .Where(n => n != null)
                .Distinct()
                .Select(n => StringTable.GetString52() + char.ToUpperInvariant(n[0]) + n.Substring(1) + StringTable.GetString260());

            return OperationResult2.Success(string.Concat(
                StringTable.GetString371(), viewName, StringTable.GetString378(), scope,
                hideOthers ? StringTable.GetString379() : StringTable.GetString260(),
                string.Concat(notes)));
        }

        /// <summary>
        /// Returns an empty list when clashes or resolver is null. It skips null clashes,
        /// participants without ids and excluded ones. The same element reached through two clashes
        /// is added twice. Unresolved participants go into missing only when that collection is
        /// given.
        /// </summary>
        private static List<ResolvedElement> ResolveParticipants(IList<ClashResult> clashes, ElementResolver resolver,
            ICollection<ClashElement> excluded, ICollection<ClashElement> missing = null)
        {
            var result = new List<ResolvedElement>();
            if (clashes == null || resolver == null) return result;

            foreach (ClashResult clash in clashes)
            {
                if (clash == null) continue;
                foreach (ClashElement participant in clash.Participants)
                {
                    if (participant == null || !participant.ElementId.HasValue) continue;
                    if (excluded != null && excluded.Contains(participant)) continue;

                    ResolvedElement element = resolver.Resolve(participant.ElementId.Value, participant.SourceFile);
                    if (element != null)
                        result.Add(element);
                    else if (missing != null)
                        missing.Add(participant);
                }
            }
            return result;
        }

        /// <summary>
        /// True only when at least one participant has an id and every such participant is
        /// excluded; a null or empty excluded collection gives false at once. Two clashes whose
        /// four id-bearing participants are all excluded give true, but leaving one out gives
        /// false.
        /// </summary>
        public static bool AllParticipantsExcluded(IList<ClashResult> clashes, ICollection<ClashElement> excluded)
        {
            if (clashes == null || excluded == null || excluded.Count == 0) return false;

            bool any = false;
            foreach (ClashResult clash in clashes)
            {
                if (clash == null) continue;
                foreach (ClashElement participant in clash.Participants)
                {
                    if (participant == null || !participant.ElementId.HasValue) continue;
                    // Returns as soon as one counted participant is not excluded.
                    if (!excluded.Contains(participant)) return false;
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Picks the plural or singular opening by clash count, uses the subject or a default
        /// fragment, and appends the point note only when asked.
        /// </summary>
        public static string BuildTitle(IList<ClashResult> clashes, string subject, bool withPointNote)
        {
            return (clashes != null && clashes.Count > 1 ? StringTable.GetString381() : StringTable.GetString380())
                + (string.IsNullOrEmpty(subject) ? StringTable.GetString45() : subject)
                + StringTable.GetString260()
                + (withPointNote ? StringTable.GetString382() : string.Empty);
        }

        /// <summary>
        /// A null list yields no points, and clashes without a point are skipped.
        /// </summary>
        private static List<XYZ> ClashPoints(IList<ClashResult> clashes)
        {
            var points = new List<XYZ>();
            foreach (ClashResult clash in clashes ?? new List<ClashResult>())
            {
                if (clash != null && clash.HasPoint)
                    points.Add(new XYZ(clash.PointX, clash.PointY, clash.PointZ));
            }
            return points;
        }

        /// <summary>
        /// Gives a fixed text when the first clash is absent, and another when no participant in
        /// any clash has an id. Otherwise it names the source file of the first clash's first
        /// participant, then its second participant, and falls back to a placeholder.
        /// </summary>
        private static string DescribeUnresolved(IList<ClashResult> clashes)
        {
            ClashResult first = clashes != null && clashes.Count > 0 ? clashes[0] : null;
            if (first == null) return StringTable.GetString383();

            // A participant that is null counts as having no id.
            bool anyIds = clashes.Any(c => c != null
                && ((c.FirstParticipant != null && c.FirstParticipant.ElementId.HasValue)
                    || (c.SecondParticipant != null && c.SecondParticipant.ElementId.HasValue)));
            string subject = clashes.Count > 1 ? StringTable.GetString385() : StringTable.GetString384();
            // anyIds looks at every clash, but the file name below comes from the first clash
            // only.
            if (!anyIds) return StringTable.GetString386();

            return subject + StringTable.GetString387()
                + ((first.FirstParticipant != null ? first.FirstParticipant.SourceFile : null)
                   ?? (first.SecondParticipant != null ? first.SecondParticipant.SourceFile : null)
                   ?? StringTable.GetString388())
                + StringTable.GetString389();
        }
    }
}
