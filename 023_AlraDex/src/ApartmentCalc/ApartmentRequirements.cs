/*
 * Builds a checklist of room problems for a Revit document and deletes unplaced rooms on request.
 * Compute gathers, in this order: document-wide rooms with no location or no area, rooms named in
 * Revit's same-region warnings, data problems of each room in the given list, and ID conflicts
 * among them. A ValidationState holding the result list and an ordinal set of seen strings is
 * passed by ref to Remember for every issue. AnalyzeWithSource reduces the list to counts and
 * CollectIssues sorts it. DeleteUnplaced runs on its own inside a single transaction.
 */
namespace ApartmentCalc
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Architecture;
    using AlraDex.Apartments.Models;
    using ApartmentImport;
    using ApartmentRooms;
    using Messages = LocalizedText.Messages;

    /// <summary>One checklist item: the room (or rooms) it refers to, what kind of problem it is and why.</summary>
    public class RoomIssue
    {
        public ElementId RoomId { get; set; }

        /// <summary>
        /// Filled only by ToRoomIssue for ID conflicts, where one row stands for several rooms.
        /// </summary>
        public List<ElementId> Ids { get; set; }
        public IssueKind Kind { get; set; }
        public string Name { get; set; }
        public string Reason { get; set; }

        public string Display => this.Name;
        public string Detail => this.Reason;

        public string RoomName { get; set; } = string.Empty;
        public string Purpose { get; set; } = string.Empty;
        public string Key { get; set; } = string.Empty;
        /// <summary>
        /// Only unplaced rooms can be deleted, which matches DeleteUnplaced: it skips any room that
        /// has a location.
        /// </summary>
        public bool CanDelete => this.Kind == IssueKind.Unplaced;

        /// <summary>
        /// Returns Ids when it has entries, else the single RoomId, else nothing. For example, a
        /// conflict over three rooms yields those three ids, and a plain room issue yields its one
        /// id.
        /// </summary>
        public IEnumerable<ElementId> RoomIds
        {
            get
            {
                if ((this.Ids != null) && (this.Ids.Count > 0))
                {
                    return this.Ids;
                }

                return (this.RoomId != null) ? new[] { this.RoomId } : Enumerable.Empty<ElementId>();
            }
        }

        public override string ToString() => this.Display;
    }

    /// <summary>The checklist's summary line: how many problems there are, unplaced rooms counted apart.</summary>
    public class IssueCounts
    {
        /// <summary>
        /// Every issue that is not unplaced, including not-enclosed and redundant rows. For
        /// example, 5 issues with 2 unplaced give Unplaced 2 and Invalid 3.
        /// </summary>
        public int Invalid { get; set; }
        public int Unplaced { get; set; }

        /// <summary>Nothing left to fix.</summary>
        public bool Clean => (this.Invalid == 0) && (this.Unplaced == 0);
    }

    /// <summary>
    /// Computes a model's checklist (<see cref="RoomIssue"/> rows) and deletes unplaced rooms on request.
    /// </summary>
    public static partial class RoomValidator
    {
        /// <summary>
        /// Built once per check by CreateContext and reused for every room, so the purpose set is
        /// not rebuilt for each room.
        /// </summary>
        public sealed class SourceContext
        {
            /// <summary>Active apartment settings and source the rooms are checked against.</summary>
            internal ApartmentsSettings Settings { get; set; }

            internal SourceSet Source { get; set; }
            internal string PurposeParam { get; set; }
            /// <summary>
            /// Built with a case-insensitive current-culture comparer when settings exist. When it
            /// is empty, CheckPurpose accepts any non-blank purpose.
            /// </summary>
            internal HashSet<string> Known { get; set; }
            /// <summary>
            /// True when at least one matrix row has a non-blank purpose. Only then does the
            /// not-in-matrix reason also name the room's purpose.
            /// </summary>
            internal bool MatrixByPurpose { get; set; }
        }

        /// <summary>
        /// A struct whose fields hold references, passed by ref to Remember so that every call adds
        /// to the same list and set.
        /// </summary>
        private struct ValidationState
        {
            public HashSet<string> seen;
            public List<RoomIssue> result;
        }

        /// <summary>
        /// A null source makes AnalyzeWithSource fall back to the settings' active source.
        /// </summary>
        public static IssueCounts Analyze(Document doc, IList<Room> roomsOverride, ApartmentsSettings settings)
            => AnalyzeWithSource(doc, roomsOverride, settings, null);

        /// <summary>Counts only; without an explicit <paramref name="source"/> the settings' active source is used.</summary>
        public static IssueCounts AnalyzeWithSource(
            Document doc, IList<Room> roomsOverride, ApartmentsSettings settings, SourceSet source)
        {
            var result = new IssueCounts();
            // A null doc or null settings give zero counts, so Clean reports true.
            if ((doc == null) || (settings == null))
            {
                return result;
            }

            // ResolveSource loads the saved sources again on every call that has no explicit
            // source.
            List<RoomIssue> issues = Compute(doc, roomsOverride, settings, source ?? ResolveSource(settings));
            result.Unplaced = issues.Count(issue => issue.Kind == IssueKind.Unplaced);
            result.Invalid = issues.Count - result.Unplaced;
            return result;
        }

        /// <summary>The checklist for this room set, sorted by problem kind and then by name.</summary>
        public static List<RoomIssue> CollectIssues(
            Document doc, IList<Room> roomsOverride, ApartmentsSettings settings, SourceSet source)
        {
            // Same guards as AnalyzeWithSource, returning an empty list instead of zero counts.
            if ((doc == null) || (settings == null))
            {
                return new List<RoomIssue>();
            }

            return SortIssues(Compute(doc, roomsOverride, settings, source ?? ResolveSource(settings)));
        }

        /// <summary>
        /// The whole checklist: every unplaced or unenclosed room, Revit's duplicate-room warnings, every room of
        /// <paramref name="roomsOverride"/> checked against the source, and the ID conflicts among them.
        /// </summary>
        private static List<RoomIssue> Compute(
            Document doc, IList<Room> roomsOverride, ApartmentsSettings settings, SourceSet source)
        {
            // Both fields are assigned before the first Remember call, which definite assignment
            // requires before the struct can be passed by ref.
            ValidationState state;
            state.result = new List<RoomIssue>();
            state.seen = new HashSet<string>(StringComparer.Ordinal);

            // Applied to the document-wide scan and to the redundant-room warnings. Rooms in
            // roomsOverride are not passed through it here.
            Func<Element, bool> apartment = RoomSelector2.CreateDesignOptionPredicate(doc);
            // Scans every room in the document, whatever roomsOverride holds. The else-if keeps an
            // unplaced room from also being reported as not enclosed.
            foreach (Room room in RoomCollector.GetRooms(doc))
            {
                if (!apartment(room))
                {
                    continue;
                }

                // Not on a plan at all.
                if (room.Location == null)
                {
                    Remember(ForRoom(doc, room, IssueKind.Unplaced, Messages.IssueNotPlaced()), ref state);
                }
                else if (room.Area <= 0)
                {
                    // Placed, but enclosed by nothing.
                    Remember(ForRoom(doc, room, IssueKind.NotEnclosed, Messages.IssueNotEnclosed()), ref state);
                }
            }

            // These rows are counted as Invalid by AnalyzeWithSource.
            foreach (RoomIssue issue in FindRedundantRooms(doc, apartment))
            {
                Remember(issue, ref state);
            }

            // A null override means no room gets data checks, and the conflict scope is built from
            // an empty list.
            IList<Room> rooms = roomsOverride ?? new List<Room>();
            SourceContext rules = CreateContext(settings, source);
            // A buffer reused across rooms; clearing it first keeps one room's problems from being
            // added again for the next room.
            var scanned = new List<RoomIssue>();
            foreach (Room room in rooms)
            {
                if (room != null)
                {
                    scanned.Clear();
                    AddRoomProblems(doc, room, rules, scanned);
                    foreach (RoomIssue issue in scanned)
                    {
                        Remember(issue, ref state);
                    }
                }
            }

            // Conflicts are searched only among the rooms InScope selects from this list and the
            // settings.
            foreach (RoomIdConflict conflict in RoomIdConflicts.Find(
                doc,
                RoomIdConflicts.InScope(doc, rooms, settings),
                settings))
            {
                Remember(ToRoomIssue(conflict), ref state);
            }

            return state.result;
        }

        /// <summary>What <see cref="AddRoomProblems"/> checks against.</summary>
        public static SourceContext CreateContext(ApartmentsSettings settings, SourceSet source)
        {
            // With null settings, PurposeParam is empty and Known is an empty set, so every room
            // would get NoPurposeParameter. A null source gives MatrixByPurpose false.
            return new SourceContext
            {
                Settings = settings,
                Source = source,
                PurposeParam = (settings != null) ? settings.ParamName(Messages.FieldRoomUse()) : string.Empty,

                // The legal purpose words: the settings' own lists united with the source's matrix purposes.
                Known = (settings != null) ? KnownPurposes(settings, source) : new HashSet<string>(),
                MatrixByPurpose = (source != null)
                                  && source.Matrix.Any(row => (row != null) && !string.IsNullOrWhiteSpace(row.Purpose)),
            };
        }

        /// <summary>Is this kind a checklist problem at all? Everything but the fine state and redundant rooms.</summary>
        public static bool IsReportable(IssueKind kind)
            => (kind != IssueKind.Ok) && (kind != IssueKind.Redundant);

        /// <summary>The problems of one room: placement and enclosure, then, when <paramref name="checkData"/> is set,
        /// its data against the source (<see cref="AddRoomProblems"/>).</summary>
        public static List<RoomIssue> RoomIssuesFor(
            Document doc, Room room, SourceContext context, Func<Element, bool> filter, bool checkData)
        {
            // Unlike Compute, an unplaced or unenclosed room returns at once, without its data
            // being checked.
            var result = new List<RoomIssue>();
            if ((doc == null) || (room == null) || (context == null) || (context.Settings == null))
            {
                return result;
            }

            // A null filter lets every room through.
            if ((filter != null) && !filter(room))
            {
                return result;
            }

            if (room.Location == null)
            {
                result.Add(ForRoom(doc, room, IssueKind.Unplaced, Messages.IssueNotPlaced()));
                return result;
            }

            if (room.Area <= 0)
            {
                result.Add(ForRoom(doc, room, IssueKind.NotEnclosed, Messages.IssueNotEnclosed()));
                return result;
            }

            if (checkData)
            {
                AddRoomProblems(doc, room, context, result);
            }

            return result;
        }

        /// <summary>
        /// A room's data problems: its purpose parameter, its name and whether the source's matrix knows it.
        /// </summary>
        private static void AddRoomProblems(Document doc, Room room, SourceContext rules, ICollection<RoomIssue> result)
        {
            string purpose;
            // The purpose is returned through out even when there is a problem with it, such as an
            // unknown value, so the matrix lookup below can still use it.
            RoomIssue purposeIssue = CheckPurpose(doc, room, rules.PurposeParam, rules.Known, out purpose);
            if (purposeIssue != null)
            {
                result.Add(purposeIssue);
            }

            // Rooms that do not match the settings' purpose selection stop after the purpose check
            // and get no name or matrix check.
            if (!RoomSelector2.MatchesPurpose(room, rules.Settings))
            {
                return;
            }

            string roomName = GetRoomName(room);
            // A room without a name gets only NoName; without a name the matrix lookup is never
            // attempted.
            if (roomName.Length == 0)
            {
                result.Add(ForRoom(doc, room, IssueKind.NoName, Messages.IssueNoName(), purpose));
                return;
            }

            // Skipped when no source is known. A null result from MatchFor means no matrix row
            // fits this purpose and name, with substring matching allowed only when the setting
            // enables it.
            if ((rules.Source != null)
                && (CodeMatrix.MatchFor(
                        rules.Source, purpose, roomName, rules.Settings.MatrixSubstringFallback) == null))
            {
                string reason = Messages.NotInMatrixPrefix() + roomName + Messages.NotInMatrixSuffix();
                // For example, a room named Kitchen gets the prefix, Kitchen and the suffix,
                // followed by the purpose part only when the matrix has purposes and the room has
                // one.
                if (rules.MatrixByPurpose && !string.IsNullOrWhiteSpace(purpose))
                {
                    reason += Messages.NotInMatrixPurposePrefix() + purpose + Messages.ClosingQuote();
                }

                result.Add(ForRoom(doc, room, IssueKind.NotInMatrix, reason, purpose));
            }
        }

        /// <summary>An ID conflict as one checklist line, carrying all of its rooms.</summary>
        public static RoomIssue ToRoomIssue(RoomIdConflict conflict)
            => new RoomIssue
            {
                RoomId = conflict.Rooms.FirstOrDefault(),
                Ids = conflict.Rooms.ToList(),
                Kind = IssueKind.IdConflict,
                Key = conflict.Key ?? string.Empty,
                Name = Messages.IdConflictPrefix() + conflict.Key + Messages.KeySeparator() + conflict.Reason
                       + Messages.RoomCountPrefix() + conflict.Rooms.Count
                       + ((conflict.Levels.Count > 0)
                              ? Messages.LevelSeparator() + string.Join(Messages.ListSeparator(), conflict.Levels)
                              : string.Empty),
                Reason = Messages.IdConflictReason(),
            };

        /// <summary>A checklist sorted by problem kind, then naturally by name.</summary>
        public static List<RoomIssue> SortIssues(IEnumerable<RoomIssue> issues)
        {
            // A null input gives an empty list. Kinds are ordered by their integer values. Because
            // OrderBy is stable, rows with the same kind and name keep the order Compute produced.
            return (issues ?? Enumerable.Empty<RoomIssue>())
                .OrderBy(issue => (int)issue.Kind)
                .ThenBy(issue => issue.Name, new NaturalStringComparer())
                .ToList();
        }

        /// <summary>Reads the room's purpose; returns the problem with it, or <c>null</c> when it is fine.</summary>
        private static RoomIssue CheckPurpose(
            Document doc, Room room, string purposeParam, HashSet<string> known, out string purpose)
        {
            // Stays empty unless a value is actually read, so callers get an empty purpose for a
            // missing or non-string parameter.
            purpose = string.Empty;
            Parameter pp;
            try
            {
                // A blank parameter name, or an exception during the lookup, is treated the same
                // as a missing parameter.
                pp = string.IsNullOrWhiteSpace(purposeParam) ? null : room.LookupParameter(purposeParam);
            }
            catch
            {
                pp = null;
            }

            if (pp == null)
            {
                return ForRoom(doc, room, IssueKind.NoPurposeParameter,
                    Messages.NoPurposeParamPrefix() + purposeParam + Messages.ClosingQuote());
            }

            // Only text parameters are read; a parameter of any other storage type is reported as
            // unreadable and is not converted.
            if (pp.StorageType != StorageType.String)
            {
                return ForRoom(doc, room, IssueKind.PurposeUnreadable,
                    Messages.WrongParamTypePrefix() + purposeParam + Messages.WrongParamTypeSuffix());
            }

            string value;
            try
            {
                // A read that throws counts as an empty value and ends up as PurposeEmpty.
                value = pp.AsString();
            }
            catch
            {
                value = null;
            }

            // Trimmed, so "  Kitchen " is compared as "Kitchen", and a value of only spaces counts
            // as empty.
            purpose = (value ?? string.Empty).Trim();
            if (purpose.Length == 0)
            {
                return ForRoom(doc, room, IssueKind.PurposeEmpty, Messages.IssuePurposeEmpty());
            }

            // When Known is empty, any non-blank purpose passes.
            if ((known.Count > 0) && !known.Contains(purpose))
            {
                return ForRoom(doc, room, IssueKind.PurposeUnknown,
                    Messages.PurposeUnknownPrefix() + purpose + Messages.PurposeUnknownSuffix(), purpose);
            }

            return null;
        }

        /// <summary>The legal purpose values: the settings' lists plus the source's matrix purposes.</summary>
        private static HashSet<string> KnownPurposes(ApartmentsSettings settings, SourceSet source)
        {
            // Words from both lists go into one set. Because it ignores case under the current
            // culture, "Kitchen" and "kitchen" count as one entry.
            var known = new HashSet<string>(
                settings.Purposes.Concat(ApartmentsSettings.SplitList(settings.AllowedPurposes)),
                StringComparer.CurrentCultureIgnoreCase);
            if (source != null)
            {
                // Null rows are skipped; each remaining row adds every purpose key CodeMatrix
                // gives for it.
                foreach (MatrixRow row in source.Matrix)
                {
                    if (row != null)
                    {
                        foreach (string purpose in CodeMatrix.PurposeKeys(row))
                        {
                            known.Add(purpose);
                        }
                    }
                }
            }

            return known;
        }

        public static string GetRoomName(Room room) => RoomCollector.GetRoomName(room);

        /// <summary>The source the settings name as active, else the first saved source.</summary>
        private static SourceSet ResolveSource(ApartmentsSettings settings)
        {
            // The source name is matched without regard to case. If no name matches, the first
            // saved source is used, and with no saved sources the result is null, which turns off
            // the matrix checks.
            List<SourceSet> sources = SourceSetStore.Load();
            return sources.FirstOrDefault(candidate =>
                       string.Equals(candidate.Name, settings.ActiveSource, StringComparison.CurrentCultureIgnoreCase))
                   ?? sources.FirstOrDefault();
        }

        /// <summary>
        /// The optional constraint becomes the issue's Purpose, or an empty string when it is not
        /// given.
        /// </summary>
        private static RoomIssue ForRoom(
            Document doc, Room room, IssueKind kind, string reason, string constraint = null)
            => new RoomIssue
            {
                RoomId = room.Id,
                Kind = kind,
                Name = DescribeRoom(doc, room),
                Reason = reason,
                RoomName = GetRoomName(room),
                Purpose = constraint ?? string.Empty,
            };

        /// <summary>Rooms named by Revit's "rooms in the same region" warnings.</summary>
        public static List<RoomIssue> FindRedundantRooms(Document doc, Func<Element, bool> apartment)
        {
            // If reading the document's warnings throws, the result is an empty list.
            var result = new List<RoomIssue>();
            IList<FailureMessage> warnings;
            try
            {
                warnings = doc.GetWarnings();
            }
            catch
            {
                return result;
            }

            // Only these two same-region failure definitions are treated as duplicate-room
            // warnings.
            var duplicate = new[]
            {
                BuiltInFailures.RoomFailures.RoomsInSameRegion,
                BuiltInFailures.RoomFailures.RoomsInSameRegionRooms,
            };
            // A warning whose definition or failing elements cannot be read is skipped. A room
            // listed in several matching warnings gets one row per warning.
            foreach (FailureMessage warning in warnings)
            {
                FailureDefinitionId id;
                try
                {
                    id = warning.GetFailureDefinitionId();
                }
                catch
                {
                    continue;
                }

                if (!duplicate.Any(candidate => candidate == id))
                {
                    continue;
                }

                ICollection<ElementId> rooms;
                try
                {
                    rooms = warning.GetFailingElements();
                }
                catch
                {
                    continue;
                }

                foreach (ElementId roomId in rooms)
                {
                    // Ids that do not resolve to a room, or rooms the apartment predicate rejects,
                    // are skipped. The predicate is called directly, so it must not be null.
                    if ((doc.GetElement(roomId) is Room room) && apartment(room))
                    {
                        result.Add(ForRoom(doc, room, IssueKind.Redundant, Messages.IssueRedundant()));
                    }
                }
            }

            return result;
        }

        /// <summary>The row label: room number and name, plus the level name when there is one.</summary>
        public static string DescribeRoom(Document doc, Room room)
        {
            // A blank number leaves only the name. For example, number 101, name Kitchen and level
            // L1 give 101, the number separator, Kitchen, the level separator and L1.
            string result = (string.IsNullOrWhiteSpace(room.Number) ? string.Empty : room.Number + Messages.NumberSeparator())
                            + GetRoomName(room);
            string levelName = RoomSelector2.GetRoomLevelName(doc, room);
            if (!string.IsNullOrWhiteSpace(levelName))
            {
                result += Messages.LevelSeparator() + levelName;
            }

            return result;
        }

        /// <summary>Deletes the given rooms that are unplaced, in one transaction; placed rooms are skipped.</summary>
        public static ChangeReport DeleteUnplaced(Document doc, IList<ElementId> roomIds)
        {
            // Null or empty input returns an empty report without starting a transaction.
            var report = new ChangeReport();
            if ((doc == null) || (roomIds == null) || (roomIds.Count == 0))
            {
                return report;
            }

            // All deletions share one transaction, so a commit that fails undoes all of them.
            using (Transaction transaction = RoomTransactions.Start(doc, Messages.DeleteUnplacedTransaction()))
            {
                foreach (ElementId roomId in roomIds)
                {
                    // Ids that are not rooms are ignored and counted nowhere.
                    if (!(doc.GetElement(roomId) is Room room))
                    {
                        continue;
                    }

                    // A room that has been placed since the checklist was computed is counted as
                    // Skipped instead of being deleted.
                    if (room.Location != null)
                    {
                        report.Skipped++;
                        continue;
                    }

                    try
                    {
                        // Rooms is increased once for each room whose deletion removed at least
                        // one element.
                        ICollection<ElementId> deleted = doc.Delete(roomId);
                        if ((deleted != null) && (deleted.Count > 0))
                        {
                            report.Rooms++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // No more than 20 failure messages are kept; later failures are not
                        // recorded.
                        if (report.Failures.Count < 20)
                        {
                            report.Failures.Add(ExceptionFormatter.Format(Messages.DeleteUnplacedFailed(), ex));
                        }
                    }
                }

                string error;
                // If the commit fails, the counts gathered so far are dropped and replaced by a
                // report that has only the rollback flag and one error.
                if (!RoomTransactions.TryCommit(transaction, out error))
                {
                    return new ChangeReport
                    {
                        RolledBack = true,
                        Failures = { RoomTransactions.FormatError(Messages.DeleteUnplacedRolledBack(), error) },
                    };
                }
            }

            return report;
        }
    }
}
