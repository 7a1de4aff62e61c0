/*
 * Matches sleeve family instances in a Revit document to opening requests through keys packed into
 * a text parameter, and holds the typed parameter readers and writers used across the placement
 * code. IndexByKey maps every key to its instance, so an instance carrying several keys appears
 * several times; DistinctInstances collapses that again. ApplyMatches marks the requests found in
 * the index, while FindCandidates returns indexed instances that no request claims, filtered by
 * where their trace and host elements resolve: in this document, in a loaded link, or nowhere.
 * Tolerance checks, elevation updates and count label formatting complete the set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Relations;
using Strings;
using Line = Autodesk.Revit.DB.Line;

namespace App.Model {
    /// <summary>
    /// Each formatter returns null for zero or negative counts and a fixed string for one. For more
    /// it returns a prefix, the number and a shared suffix, so 3 gives prefix + "3" + suffix.
    /// </summary>
    public static class CountLabels {
        public static string FormatSectionLabel(int multiplier) {
            if (multiplier <= 0) {
                return null;
            }
            switch (multiplier) {
                case 1: return StringTable.GetString692();
                default: return StringTable.GetString691() + multiplier.ToString() + StringTable.GetString132();
            }
        }

        public static string FormatSideLabel(int multiplier) {
            if (multiplier <= 0) {
                return null;
            }
            switch (multiplier) {
                case 1: return StringTable.GetString694();
                default: return StringTable.GetString693() + multiplier.ToString() + StringTable.GetString132();
            }
        }

        public static string FormatLayerLabel(int multiplier) {
            if (multiplier <= 0) {
                return null;
            }
            switch (multiplier) {
                case 1: return StringTable.GetString696();
                default: return StringTable.GetString695() + multiplier.ToString() + StringTable.GetString132();
            }
        }

        /// <summary>
        /// The shape argument is not read; the result is always FormatSectionLabel's.
        /// </summary>
        public static string FormatLabelIgnoringKey(string shape, int multiplier) {
            return FormatSectionLabel(multiplier);
        }
    }

    public static partial class SleeveMatcher {
        /// <summary>
        /// Tolerances for IsOutOfPlace: sizes within 1 mm, centre within 5 mm, rotation within 0.5
        /// degrees (about 0.00873 rad).
        /// </summary>
        const double SizeToleranceMm = 1.0;
        const double PlaceToleranceMm = 5.0;
        const double AngleToleranceDeg = 0.5;

        /// <summary>
        /// Keys are compared ordinally, so case matters. Only non-type FamilyInstances of the
        /// generic model category are scanned. If two instances share a key, the one enumerated
        /// later overwrites the earlier entry. A null document gives an empty map.
        /// </summary>
        public static Dictionary<string, FamilyInstance> IndexByKey(Document doc) {
            var openings = new Dictionary<string, FamilyInstance>(StringComparer.Ordinal);
            if (doc == null) {
                return openings;
            }

            var instances = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_GenericModel)
                .WhereElementIsNotElementType()
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>();
            foreach (var instance in instances) {
                foreach (var key in GetKeys(instance)) {
                    openings[key] = instance;
                }
            }

            return openings;
        }

        /// <summary>
        /// Keeps the first instance per ElementId in dictionary enumeration order; instances whose
        /// Id access throws are skipped.
        /// </summary>
        public static List<FamilyInstance> DistinctInstances(Dictionary<string, FamilyInstance> openings) {
            var unique = new List<FamilyInstance>();
            if (openings == null) {
                return unique;
            }

            var seen = new HashSet<ElementId>();
            foreach (var instance in openings.Values) {
                ElementId id;
                try {
                    id = instance.Id;
                } catch {
                    continue;
                }
                if (seen.Add(id)) {
                    unique.Add(instance);
                }
            }

            return unique;
        }

        public static List<FamilyInstance> CollectInstances(Document doc) {
            return DistinctInstances(IndexByKey(doc));
        }

        public static List<string> GetKeys(Element element) {
            return PackedValues.SplitDistinct(GetText(element, StringTable.GetString15()));
        }

        /// <summary>
        /// Requests with a null or unindexed key are left unchanged. For a match, Approved reflects
        /// whether the instance is of a door or window kind, and Merged whether it carries more
        /// than one key. A merged instance is never marked stale; otherwise stale means out of
        /// place or a slab mismatch.
        /// </summary>
        public static void ApplyMatches(Dictionary<string, FamilyInstance> openings, IList<OpeningData> requests, FamilySelector search = null) {
            if (openings == null || requests == null) {
                return;
            }

            foreach (var request in requests) {
                if (request.Key == null || !openings.TryGetValue(request.Key, out var instance)) {
                    continue;
                }

                request.HasTask = true;
                request.Approved = OpeningUtilities.IsDoorOrWindowKind(instance);
                request.Merged = GetKeys(instance).Count > 1;
                request.Stale = !request.Merged
                    && (IsOutOfPlace(instance, request) || IsStale(instance, request, search));
            }
        }

        public static List<FamilyInstance> FindCandidates(Document doc, Dictionary<string, FamilyInstance> openings,
            IList<OpeningData> requests, RouteSettings search) {
            var hits = new List<FamilyInstance>();
            if (openings == null) {
                return hits;
            }

            // A null request list is treated as empty, so every non-door/window instance is
            // considered.
            var keys = new HashSet<string>((requests ?? new List<OpeningData>())
                .Where(r => r.Key != null)
                .Select(r => r.Key), StringComparer.Ordinal);
            var pickHost = search == null || search.SearchInHost;
            var pickLink = search == null || search.SearchInLinks;
            var where = new LinkedResolver(doc);
            foreach (var instance in DistinctInstances(openings)) {
                if (GetKeys(instance).Any(keys.Contains) || OpeningUtilities.IsDoorOrWindowKind(instance)) {
                    continue;
                }

                var key = GetText(instance, StringTable.GetString15());
                // Trace and host keys come from different parts of the packed key text. The trace
                // is resolved only for its state and link file; the host also yields the element
                // and link needed by the route filter.
                var trace = where.Resolve(PackedValues.GetHeadSecond(key), out var traceFile);
                var host = where.ResolveWithDocument(PackedValues.GetHeadName(key), out var hostFile, out var hostElement, out var scope);
                if (ClashFinder.IsRouteFiltered(search, hostElement, scope)) {
                    continue;
                }

                // inHost needs link searching enabled and then accepts when no host link list is
                // set, when traceFile is null (trace found here or not at all), or when the
                // trace's link file is listed. In inMep, && binds tighter than ||, so a listed MEP
                // link file is required only when both search and hostFile are non-null.
                var inHost = pickLink && (search == null || search.HostLinkFiles == null
                    || traceFile == null || search.HostLinkFiles.Contains(traceFile));
                var inMep = search == null || hostFile == null
                    || search.MepLinkFiles != null && search.MepLinkFiles.Contains(hostFile);
                var local = search == null || search.SearchMepHere;
                if (VisibilityRules.IsPresentWithOptions(false, false, trace, pickHost, inHost, host, inMep, local)) {
                    hits.Add(instance);
                }
            }

            return hits;
        }

        internal static void ApplySectionLabels(FamilyInstance instance, OpeningData request) {
            if (instance == null || request == null) {
                return;
            }

            FillIfEmpty(instance, StringTable.GetString13(), request.SectionFrom);
            FillIfEmpty(instance, StringTable.GetString14(), request.SectionTo);
        }

        /// <summary>
        /// Never overwrites: a non-blank existing value wins, and a blank or null value is not
        /// written; written values are trimmed.
        /// </summary>
        static void FillIfEmpty(FamilyInstance instance, string name, string value) {
            if (string.IsNullOrWhiteSpace(value)) {
                return;
            }
            if (!string.IsNullOrWhiteSpace(GetText(instance, name))) {
                return;
            }

            TrySetText(instance, name, value.Trim());
        }

        /// <summary>
        /// Section labels are applied even when the request has no snapshot; the snapshot is
        /// serialised as a one-element merged record set.
        /// </summary>
        internal static void ApplySnapshot(FamilyInstance instance, OpeningData request) {
            ApplySectionLabels(instance, request);
            if (instance == null || request == null || request.Snapshot == null) {
                return;
            }

            SnapshotStorage.WriteText(instance, TraceSerializer.SerializeMergedRecords(new[] { request.Snapshot }));
        }

        /// <summary>
        /// A null key becomes an empty string; the other fields are copied as they are.
        /// </summary>
        static LogRow BuildLogRow(string action, FamilyInstance instance, OpeningData request) {
            return new LogRow {
                Action = action,
                Cube = DescribeCube(instance),
                Key = request.Key ?? string.Empty,
                Trace = request.MepName,
                Host = request.HostName,
                Size = request.SizeText
            };
        }

        /// <summary>
        /// True only when the search resolves a definite slab value for the request that differs
        /// from the instance's opening marker; a null search, request, instance or resolution means
        /// not stale.
        /// </summary>
        internal static bool IsStale(FamilyInstance instance, OpeningData request, FamilySelector search) {
            if (instance == null || request == null || search == null) {
                return false;
            }

            var mirror = search.ResolveSlab(request);
            return mirror != null && mirror.Value != OpeningUtilities.HasOpeningMarker(instance);
        }

        /// <summary>
        /// Checks run in order: every expected size within 1 mm, then the location within 5 mm if
        /// the request has a centre, then rotation within 0.5 degrees. A size mismatch or missing
        /// location returns true at once, and without a centre only sizes count. Expected 0.5 ft
        /// against actual 0.503 ft differs by about 0.91 mm, within tolerance.
        /// </summary>
        internal static bool IsOutOfPlace(FamilyInstance instance, OpeningData request) {
            var tolerance = ToInternalUnits(SizeToleranceMm);
            var sizeMatch = GetExpectedSizes(instance, request)
                .All(pair => IsWithin(GetDouble(instance, pair.Key), pair.Value, tolerance));

            if (!sizeMatch) {
                return true;
            }

            if (request.Center == null) {
                return false;
            }

            var point = GetLocation(instance);
            if (point == null || point.DistanceTo(request.Center) > ToInternalUnits(PlaceToleranceMm)) {
                return true;
            }

            return !GeometryMath.IsAngleWithin(GetRotation(instance), request.Angle, AngleToleranceDeg * Math.PI / 180.0);
        }

        /// <summary>
        /// Regenerates first so the location reflects pending changes. Then it translates by the
        /// centre difference and rotates about a vertical axis through the target centre by the
        /// wrapped angle delta. The move must come first so that the axis passes through the
        /// instance's new position.
        /// </summary>
        static void MoveToRequest(Document doc, FamilyInstance instance, OpeningData request) {
            doc.Regenerate();

            var centre = GetLocation(instance);
            if (centre != null && centre.DistanceTo(request.Center) > 1e-6) {
                ElementTransformUtils.MoveElement(doc, instance.Id, request.Center - centre);
            }

            var delta = GeometryMath.WrapAngleDelta(GetRotation(instance), request.Angle);
            if (System.Math.Abs(delta) > 1e-9) {
                var axis = Line.CreateBound(request.Center, request.Center + XYZ.BasisZ);
                ElementTransformUtils.RotateElement(doc, instance.Id, axis, delta);
            }
        }

        /// <summary>
        /// Writes three elevations relative to the project base point: low as location Z minus base
        /// Z, then low minus and plus half the Z size. Location 12 ft, base 2 ft and size 1 ft give
        /// 10, 9.5 and 10.5. Regeneration failures are ignored, and allowMove false skips
        /// regeneration. The level parameters are written only if that parameter exists and a level
        /// is found over the span.
        /// </summary>
        internal static void UpdateElevations(Document doc, FamilyInstance instance, bool allowMove = true) {
            if (allowMove) {
                try {
                    doc.Regenerate();
                } catch {
                }
            }

            var point = GetLocation(instance);
            if (point == null) {
                return;
            }

            var model = ReadProfile(instance);
            var size = GetDouble(instance, model.DimensionZ);
            var zero = GetBaseElevation(doc);
            var low = point.Z - zero;
            var center = low - size / 2.0;

            TrySetDouble(instance, StringTable.GetString723(), low);
            TrySetDouble(instance, StringTable.GetString35(), center);
            TrySetDouble(instance, StringTable.GetString724(), low + size / 2.0);

            if (instance.LookupParameter(StringTable.GetString725()) == null) {
                return;
            }

            Level level;
            try {
                level = SleevePlacement.FindLevelByRange(doc, point.Z - size / 2.0, point.Z + size / 2.0, model.Slab);
            } catch {
                return;
            }

            if (level == null) {
                return;
            }
            TrySetDouble(instance, StringTable.GetString725(), level.ProjectElevation - zero);
            // Offset of the bottom (location Z minus half size) above the found level's elevation.
            TrySetDouble(instance, StringTable.GetString726(), point.Z - size / 2.0 - level.ProjectElevation);
        }

        /// <summary>
        /// The profile depends on the family name and the opening marker; the name stays null if
        /// reading it throws.
        /// </summary>
        internal static ParameterSet ReadProfile(FamilyInstance instance) {
            string family = null;
            try {
                family = instance.Symbol?.Family?.Name;
            } catch {
            }

            return ParameterSet.CreateFromName(family, OpeningUtilities.HasOpeningMarker(instance));
        }

        /// <summary>
        /// Request dimensions are normalised into three values and mapped to parameter names by the
        /// profile; a diameter is passed only for round shapes, 0 otherwise.
        /// </summary>
        static List<KeyValuePair<string, double>> GetExpectedSizes(FamilyInstance instance, OpeningData request) {
            ParameterSet.Normalize(request.Width, request.Height, request.Depth, request.Diameter,
                out var rise, out var span, out var axis);
            return ReadProfile(instance).BuildParameters(
                rise, span, axis,
                request.Shape == ProfileShape.Round ? request.Diameter : 0
            );
        }

        /// <summary>
        /// Z of the project base point, or 0 when it is absent or reading it throws.
        /// </summary>
        internal static double GetBaseElevation(Document doc) {
            try {
                var baseX = BasePoint.GetProjectBasePoint(doc);
                return baseX == null ? 0 : baseX.Position.Z;
            } catch {
                return 0;
            }
        }

        internal static XYZ GetLocation(FamilyInstance instance) {
            try {
                return (instance.Location as LocationPoint)?.Point;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Prefers the LocationPoint rotation; otherwise the plan angle of the transform's X axis
        /// via Atan2, so basis (0, 1) gives π/2. Returns 0 if both fail.
        /// </summary>
        internal static double GetRotation(FamilyInstance instance) {
            try {
                if (instance.Location is LocationPoint point) {
                    return point.Rotation;
                }
            } catch {
            }

            try {
                var basis = instance.GetTransform().BasisX;
                return Math.Atan2(basis.Y, basis.X);
            } catch {
                return 0;
            }
        }

        /// <summary>
        /// Returns the names of parameters that could not be set; an empty list means every size
        /// was applied.
        /// </summary>
        static List<string> ApplySizes(FamilyInstance instance, OpeningData request) {
            var failed = new List<string>();
            foreach (var pair in GetExpectedSizes(instance, request)) {
                if (!TrySetDouble(instance, pair.Key, pair.Value)) {
                    failed.Add(pair.Key);
                }
            }
            return failed;
        }

        /// <summary>
        /// A null value counts as success without writing, so clearing needs string.Empty. Missing,
        /// read-only or non-string parameters and exceptions give false; otherwise the result of
        /// Parameter.Set.
        /// </summary>
        internal static bool TrySetText(Element element, string name, string value) {
            if (value == null) {
                return true;
            }
            try {
                var parameter = element.LookupParameter(name);
                if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.String) {
                    return false;
                }
                return parameter.Set(value);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Same rules as TrySetText for double storage; the value is in internal units.
        /// </summary>
        internal static bool TrySetDouble(Element element, string name, double value) {
            try {
                var parameter = element.LookupParameter(name);
                if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.Double) {
                    return false;
                }
                return parameter.Set(value);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Same rules for integer storage.
        /// </summary>
        internal static bool TrySetInt(Element element, string name, int value) {
            try {
                var parameter = element.LookupParameter(name);
                if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.Integer) {
                    return false;
                }
                return parameter.Set(value);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Readers return 0 or an empty string for a missing parameter, a wrong storage type or an
        /// exception, so these cannot be told apart from a real zero or blank.
        /// </summary>
        internal static int GetInt(Element element, string name) {
            try {
                var parameter = element.LookupParameter(name);
                return parameter != null && parameter.StorageType == StorageType.Integer ? parameter.AsInteger() : 0;
            } catch {
                return 0;
            }
        }

        internal static string GetText(Element element, string name) {
            try {
                var parameter = element.LookupParameter(name);
                if (parameter == null || parameter.StorageType != StorageType.String) {
                    return string.Empty;
                }
                return parameter.AsString() ?? string.Empty;
            } catch {
                return string.Empty;
            }
        }

        internal static double GetDouble(Element element, string name) {
            try {
                var parameter = element.LookupParameter(name);
                return parameter != null && parameter.StorageType == StorageType.Double ? parameter.AsDouble() : 0;
            } catch {
                return 0;
            }
        }

        /// <summary>
        /// Inclusive bound: a difference exactly equal to the tolerance still matches.
        /// </summary>
        static bool IsWithin(double actual, double expected, double tolerance) {
            return Math.Abs(actual - expected) <= tolerance;
        }

        /// <summary>
        /// Family name, or the symbol name when there is no family; a fixed string if access
        /// throws.
        /// </summary>
        static string GetFamilyName(FamilySymbol symbol) {
            try {
                return symbol.Family != null ? symbol.Family.Name : symbol.Name;
            } catch {
                return StringTable.GetString249();
            }
        }

        /// <summary>
        /// Lowest level by project elevation, or null when none exist or collection throws.
        /// </summary>
        static Level GetLowestLevel(Document doc) {
            try {
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.ProjectElevation)
                    .FirstOrDefault();
            } catch {
                return null;
            }
        }

        internal static double ToInternalUnits(double millimetres) {
            return UnitUtils.ConvertToInternalUnits(millimetres, UnitTypeId.Millimeters);
        }

        /// <summary>
        /// Text before the first newline, trimmed. A newline at index 0 keeps the whole label,
        /// which Trim then strips. Null or empty gives a fixed string.
        /// </summary>
        internal static string FirstLine(string label) {
            if (string.IsNullOrEmpty(label)) {
                return StringTable.GetString727();
            }

            var at = label.IndexOf('\n');
            var head = at > 0 ? label.Substring(0, at) : label;
            return head.Trim();
        }

        private sealed class IssueRecord {
            public string Family;
            public string Reason;
            public int Count;
        }

        /// <summary>
        /// Resolves a unique-id key first in the host document, then in linked documents. Links are
        /// collected on the first miss and cached together with whether any link is unloaded, so
        /// one resolver reused across FindCandidates's loop collects them at most once.
        /// </summary>
        private sealed class LinkedResolver {
            private readonly Document _doc;
            private List<ClashFinder.LinkedDocument> _links;
            private bool _unloaded;

            public LinkedResolver(Document doc) {
                _doc = doc;
            }

            public LinkState Resolve(string key, out string docKey) {
                return ResolveWithDocument(key, out docKey, out _, out _);
            }

            /// <summary>
            /// Returns Gone for an empty key or null document, Here with the element, or Link with
            /// the element, link and its document key. All outputs are reset first so a miss leaves
            /// them null.
            /// </summary>
            public LinkState ResolveWithDocument(string key, out string docKey, out Element element, out ClashFinder.LinkedDocument link) {
                docKey = null;
                element = null;
                link = null;
                if (string.IsNullOrEmpty(key) || _doc == null) {
                    return LinkState.Gone;
                }

                element = Find(_doc, key);
                if (element != null) {
                    return LinkState.Here;
                }

                if (_links == null) {
                    _links = ClashFinder.CollectLinks(_doc, out _unloaded);
                }

                foreach (var candidate in _links) {
                    element = Find(candidate.Doc, key);
                    if (element != null) {
                        docKey = candidate.DocKey;
                        link = candidate;
                        return LinkState.Link;
                    }
                }

                // A miss counts as Unknown rather than Gone when some link could not be searched.
                return _unloaded ? LinkState.Unknown : LinkState.Gone;
            }

            /// <summary>
            /// Any exception from GetElement becomes null, so a bad key reads as not found.
            /// </summary>
            private static Element Find(Document doc, string key) {
                try {
                    return doc.GetElement(key);
                } catch {
                    return null;
                }
            }
        }
    }
}
