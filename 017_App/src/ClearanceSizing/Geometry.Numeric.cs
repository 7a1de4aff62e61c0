/*
 * Checks hand-entered numbers, builds count texts, and ties Generic Model family instances of a
 * Revit document to DuctRecord entries through keys stored in one text parameter. KeyList splits
 * and joins those semicolon lists. FamilyMatcher indexes instances by each key, copies their state
 * onto records and finds instances no record claims, and LocationFilter decides which of those to
 * report from where the source element lives. TryParseNumber reads a comma as the decimal point,
 * so " 1,5 " gives 1.5 while "1,000.5" fails. CheckRange resets the value to 0 and returns an
 * error text when parsing fails or the value lies outside the inclusive bounds.
 */
namespace ClearanceSizing
{
    using System;// string.Empty, StringComparison
    /// Manual dimension validation.
    public static class NumberFormatting
    {
        /// Parses a manually entered dimension: trims, accepts ',' as decimal
        /// separator, requires a finite number.
        public static System.Boolean TryParseNumber(System.String text, out System.Double value) { value = 0; var normalized = (text ?? System.String.Empty).Trim().Replace(',', '.'); if (normalized.Length == 0) return false; return System.Double.TryParse(normalized, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) && !System.Double.IsNaN(value) && !System.Double.IsInfinity(value); }
        /// Error text of one out-of-range field, or null when the
        /// value is in [min; max].
        public static System.String CheckRange(System.String label, System.String text, System.Double min, System.Double max, out System.Double value) { if (TryParseNumber(text, out value) && value >= min && value <= max) return null; value = 0; return Resources.StringTable.GetString186() + label + Resources.StringTable.GetString187() + FormatBound(min) + Resources.StringTable.GetString188() + FormatBound(max) + Resources.StringTable.GetString39(); }
        /// Fixed notation, independent of locale.
        public static System.String FormatValue(System.Double value) { return value.ToString(Resources.StringTable.GetString96(), System.Globalization.CultureInfo.InvariantCulture); }
        /// Human-readable bound.
        private static System.String FormatBound(System.Double value) { return value.ToString(Resources.StringTable.GetString189(), System.Globalization.CultureInfo.InvariantCulture); }
    }
    /// <summary>
    /// Each method returns null for zero or a negative count and a fixed table text for exactly
    /// one. For more, it returns a prefix, the number and a closing table text. The three differ
    /// only in which table strings they use.
    /// </summary>
    public static class CountText
    {
        /// Count text, or null when there are none.
        public static System.String DescribeCount(System.Int32 count) { return count > 0 ? (count == 1 ? Resources.StringTable.GetString191() : Resources.StringTable.GetString190() + count + Resources.StringTable.GetString39()) : null; }
        /// Count text, or null when there are none.
        public static System.String DescribeCountShort(System.Int32 count) { return count > 0 ? (count == 1 ? Resources.StringTable.GetString193() : Resources.StringTable.GetString192() + count + Resources.StringTable.GetString39()) : null; }
        /// Count text, or null when there are none.
        public static System.String DescribeCountLong(System.Int32 count) { return count > 0 ? (count == 1 ? Resources.StringTable.GetString195() : Resources.StringTable.GetString194() + count + Resources.StringTable.GetString39()) : null; }
        /// <summary>
        /// The key is ignored; the result equals DescribeCount(count).
        /// </summary>
        public static System.String DescribeCount(System.String key, System.Int32 count) { return DescribeCount(count); }
        public static DescriptionTable<System.Int64> CreateStore() { return new DescriptionTable<System.Int64>(DescribeCount, ArrayJoiner.A, null); }
    }
    /// <summary>
    /// IndexByKey, CollectFamilyInstances and AssignMatches share one lookup built from the key
    /// parameter. Keys are case-sensitive, and when two instances carry the same key, the one
    /// enumerated last owns it. AssignMatches leaves records untouched when they have no key or no
    /// indexed instance. For the others it sets HasTask, takes Approved from IsAnyCover, sets
    /// Merged when the instance carries more than one key, and sets Stale only for unmerged
    /// instances that IsMatch reports. IsMatch returns true when a size, the position or the
    /// rotation differs beyond its tolerance, and false when all agree.
    /// </summary>
    public static class FamilyMatcher
    {
        private const System.Double SizeToleranceMm = 1;
        /// <summary>
        /// IsMatch reports an instance that is farther than 5 mm from a record's center or has no
        /// location point, but only when the record has a center. Without a center, position and
        /// rotation are not checked.
        /// </summary>
        private const System.Double PlaceToleranceMm = 5;
        /// <summary>
        /// Converted to radians before the comparison: 0.5 * π / 180 is about 0.0087.
        /// </summary>
        private const System.Double AngleToleranceDeg = 0.5;
        /// Generic model instances of the document, by every key they carry.
        public static System.Collections.Generic.Dictionary<System.String, Autodesk.Revit.DB.FamilyInstance> IndexByKey(Autodesk.Revit.DB.Document document) { var byKey = new System.Collections.Generic.Dictionary<System.String, Autodesk.Revit.DB.FamilyInstance>(System.StringComparer.Ordinal); if (document == null) { return byKey; } foreach (Autodesk.Revit.DB.FamilyInstance instance in new Autodesk.Revit.DB.FilteredElementCollector(document).OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel).WhereElementIsNotElementType().OfClass(typeof(Autodesk.Revit.DB.FamilyInstance))) { foreach (System.String key in GetKeys(instance)) { byKey[key] = instance; } } return byKey; }
        /// Unique element instances behind the keys: an instance carrying several
        /// keys appears only once.
        public static System.Collections.Generic.List<Autodesk.Revit.DB.FamilyInstance> DistinctById(System.Collections.Generic.Dictionary<System.String, Autodesk.Revit.DB.FamilyInstance> byKey) { var instances = new System.Collections.Generic.List<Autodesk.Revit.DB.FamilyInstance>(); if (byKey == null) { return instances; } var seen = new System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId>(); foreach (Autodesk.Revit.DB.FamilyInstance instance in byKey.Values) { Autodesk.Revit.DB.ElementId id; try { id = instance.Id; } catch { continue; } if (seen.Add(id)) instances.Add(instance); } return instances; }
        /// <summary>
        /// Lists every indexed instance once, so an instance carrying no key is absent. An instance
        /// whose Id cannot be read is dropped.
        /// </summary>
        public static System.Collections.Generic.List<Autodesk.Revit.DB.FamilyInstance> CollectFamilyInstances(Autodesk.Revit.DB.Document document) { return DistinctById(IndexByKey(document)); }
        /// <summary>
        /// An instance without the key parameter, or with a non-text one, has no keys. The returned
        /// list is trimmed and free of empty items and duplicates.
        /// </summary>
        public static System.Collections.Generic.List<System.String> GetKeys(Autodesk.Revit.DB.Element element) { return KeyList.SplitList(GetTextParameter(element, Resources.StringTable.GetString120())); }
        /// Loads the state of every record from the instance carrying its key.
        public static void AssignMatches(System.Collections.Generic.Dictionary<System.String, Autodesk.Revit.DB.FamilyInstance> byKey, System.Collections.Generic.IList<DuctRecord> records) { if (byKey == null || records == null) { return; } foreach (var record in records) { Autodesk.Revit.DB.FamilyInstance instance; if (record.Key != null && byKey.TryGetValue(record.Key, out instance)) { record.HasTask = true; record.Approved = RevitElementHelper.IsAnyCover(instance); record.Merged = GetKeys(instance).Count > 1; record.Stale = !record.Merged && IsMatch(instance, record); } } }
        /// Instances backing no record and not approved, filtered by where their source element lives.
        public static System.Collections.Generic.List<Autodesk.Revit.DB.FamilyInstance> FindUnmatched(Autodesk.Revit.DB.Document document, System.Collections.Generic.Dictionary<System.String, Autodesk.Revit.DB.FamilyInstance> byKey, System.Collections.Generic.IList<DuctRecord> records, MatchOptions options) { var unmatched = new System.Collections.Generic.List<Autodesk.Revit.DB.FamilyInstance>(); if (byKey == null) { return unmatched; } var usedKeys = new System.Collections.Generic.HashSet<System.String>(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(records ?? new System.Collections.Generic.List<DuctRecord>(), record => record.Key != null), record => record.Key), System.StringComparer.Ordinal); var searchInHost = options == null || options.SearchInHost; var searchInLinks = options == null || options.SearchInLinks; var locator = new DocumentLocator(document); foreach (var instance in DistinctById(byKey)) { if (System.Linq.Enumerable.Any(GetKeys(instance), usedKeys.Contains) || RevitElementHelper.IsAnyCover(instance)) continue; var location = locator.Locate(KeyList.GetSecondPart(GetTextParameter(instance, Resources.StringTable.GetString120()))); if (LocationFilter.ShouldInclude(false, false, location, searchInHost, searchInLinks)) unmatched.Add(instance); } return unmatched; }
        private sealed class MatchFinding
        {
            public System.String Family; public System.String Reason; public System.Int32 Count;
        }
        // -- numeric match / write --
        internal static System.Boolean IsMatch(Autodesk.Revit.DB.FamilyInstance instance, DuctRecord record) { var tolerance = ToInternalMm(1); System.Boolean sizeMatches; if (record.Shape == DuctShape.Round) { sizeMatches = IsWithin(GetLengthParameter(instance, Resources.StringTable.GetString121()), record.Diameter, tolerance); } else { sizeMatches = IsWithin(GetLengthParameter(instance, Resources.StringTable.GetString122()), record.Width, tolerance) && IsWithin(GetLengthParameter(instance, Resources.StringTable.GetString219()), record.Height, tolerance); } sizeMatches = sizeMatches && IsWithin(GetLengthParameter(instance, Resources.StringTable.GetString220()), record.Depth, tolerance); if (!sizeMatches || record.Center == null) { return !sizeMatches; } var location = GetLocationPoint(instance); if (location == null || location.DistanceTo(record.Center) > ToInternalMm(PlaceToleranceMm)) return true; return !GeometryMath.IsAngleWithin(GetRotation(instance), record.Angle, AngleToleranceDeg * System.Math.PI / 180); }
        /// <summary>
        /// Finds where the element with a given unique id lives, relative to one document. It
        /// caches the linked documents after the first lookup that misses the host.
        /// </summary>
        private sealed class DocumentLocator
        {
            /// <summary>
            /// _unloaded is filled by the same ClashFinder call that fills _links, so it holds a
            /// value only once _links is set.
            /// </summary>
            private readonly Autodesk.Revit.DB.Document _doc; private global::System.Collections.Generic.List<Autodesk.Revit.DB.Document> _links; private System.Boolean _unloaded; public DocumentLocator(Autodesk.Revit.DB.Document document) { _doc = document; }
            public ElementLocation Locate(System.String uniqueId)
            {
                // The host is searched first, and links are collected only when the host lacks the
                // element; repeated documents are collapsed by Distinct. An empty id or a missing
                // document is reported as Gone.
                if (System.String.IsNullOrEmpty(uniqueId) || _doc == null) return ElementLocation.Gone; if (Exists(_doc, uniqueId)) return ElementLocation.Here; if (_links == null) { _links = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(ClashFinder.CollectLinkedDocuments(_doc, out _unloaded), link => link.Doc))); }
                // An element found in any link gives Link. One found nowhere gives Gone when
                // ClashFinder reported no unloaded link, and Unknown otherwise.
                return System.Linq.Enumerable.Any(_links, link => Exists(link, uniqueId)) ? ElementLocation.Link : (!_unloaded ? ElementLocation.Gone : ElementLocation.Unknown);
            }
            /// <summary>
            /// Any exception from GetElement counts as absent.
            /// </summary>
            static private System.Boolean Exists(Autodesk.Revit.DB.Document document, System.String uniqueId) { try { return document.GetElement(uniqueId) != null; } catch { return false; } }
        }
        private static void AlignToRecord(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.FamilyInstance instance, DuctRecord record) { var location = GetLocationPoint(instance); if (location != null && location.DistanceTo(record.Center) > 1e-06) { Autodesk.Revit.DB.ElementTransformUtils.MoveElement(document, instance.Id, record.Center - location); } var turn = GeometryMath.AngleDifference(GetRotation(instance), record.Angle); if (System.Math.Abs(turn) > 1e-09) { var axis = Autodesk.Revit.DB.Line.CreateBound(record.Center, record.Center + Autodesk.Revit.DB.XYZ.BasisZ); Autodesk.Revit.DB.ElementTransformUtils.RotateElement(document, instance.Id, axis, turn); } }
        /// <summary>
        /// Returns null when the location is not a point or reading it throws.
        /// </summary>
        internal static Autodesk.Revit.DB.XYZ GetLocationPoint(Autodesk.Revit.DB.FamilyInstance instance) { try { return (instance.Location as Autodesk.Revit.DB.LocationPoint)?.Point; } catch { return null; } }
        /// <summary>
        /// Prefers the location point's rotation; otherwise it derives the plan angle of the
        /// instance's X axis, so an axis along +Y gives π/2. Returns 0 when both reads fail.
        /// </summary>
        internal static System.Double GetRotation(Autodesk.Revit.DB.FamilyInstance instance) { try { var point = instance.Location as Autodesk.Revit.DB.LocationPoint; if (point != null) return point.Rotation; } catch { } try { var basisX = instance.GetTransform().BasisX; return System.Math.Atan2(basisX.Y, basisX.X); } catch { return 0; } }
        /// Short locator of an element built from its id.
        internal static System.String GetElementKey(Autodesk.Revit.DB.Element element) { try { return Resources.StringTable.GetString216() + B.ElementIds.a(element.Id); } catch { return Resources.StringTable.GetString221(); } }
        private static global::System.Collections.Generic.List<global::System.String> WriteSizes(Autodesk.Revit.DB.FamilyInstance instance, DuctRecord record) { global::System.Collections.Generic.List<global::System.String> failed = new global::System.Collections.Generic.List<System.String>(); if (record.Shape == DuctShape.Round) { if (!SetLengthParameter(instance, Resources.StringTable.GetString121(), record.Diameter)) failed.Add(Resources.StringTable.GetString121()); } else { if (!SetLengthParameter(instance, Resources.StringTable.GetString122(), record.Width)) failed.Add(Resources.StringTable.GetString122()); if (!SetLengthParameter(instance, Resources.StringTable.GetString219(), record.Height)) failed.Add(Resources.StringTable.GetString219()); } if (!SetLengthParameter(instance, Resources.StringTable.GetString220(), record.Depth)) failed.Add(Resources.StringTable.GetString220()); return failed; }
        /// String write; false for a read-only or absent parameter, no exception.
        internal static System.Boolean SetTextParameter(Autodesk.Revit.DB.Element element, System.String name, System.String value) { if (value == null) { return true; } try { Autodesk.Revit.DB.Parameter parameter = element.LookupParameter(name); if (parameter == null || parameter.IsReadOnly || parameter.StorageType != Autodesk.Revit.DB.StorageType.String) { return false; } return parameter.Set(value); } catch { return false; } }
        /// Writes a double parameter in the internal units; false on mismatch.
        internal static System.Boolean SetLengthParameter(Autodesk.Revit.DB.Element element, System.String name, System.Double value) { try { var parameter = element.LookupParameter(name); if (parameter == null || parameter.IsReadOnly || parameter.StorageType != Autodesk.Revit.DB.StorageType.Double) { return false; } return parameter.Set(value); } catch { return false; } }
        /// <summary>
        /// Returns an empty string, never null, when the parameter is missing, not text, unset or
        /// unreadable, so GetKeys can split the result directly.
        /// </summary>
        internal static System.String GetTextParameter(Autodesk.Revit.DB.Element element, System.String name) { try { var parameter = element.LookupParameter(name); return parameter == null || parameter.StorageType != Autodesk.Revit.DB.StorageType.String ? System.String.Empty : parameter.AsString() ?? System.String.Empty; } catch { return System.String.Empty; } }
        /// <summary>
        /// Returns 0 when the parameter is missing, not a double or unreadable, so IsMatch compares
        /// a missing size as 0. Values come back in Revit's internal units.
        /// </summary>
        internal static System.Double GetLengthParameter(Autodesk.Revit.DB.Element element, System.String name) { try { var parameter = element.LookupParameter(name); return parameter != null && parameter.StorageType == Autodesk.Revit.DB.StorageType.Double ? parameter.AsDouble() : 0; } catch { return 0; } }
        /// <summary>
        /// Inclusive: a difference exactly equal to the tolerance still matches. IsMatch passes 1
        /// mm converted to internal feet, about 0.00328, and compares against the record's sizes
        /// unconverted. For round records it checks the diameter and depth; otherwise it checks
        /// width, height and depth.
        /// </summary>
        static private System.Boolean IsWithin(System.Double actual, System.Double expected, System.Double tolerance) { return System.Math.Abs(actual - expected) <= tolerance; }
        /// User-facing name of a family type, falling back to a generic label.
        static private System.String GetFamilyName(Autodesk.Revit.DB.FamilySymbol symbol) { try { return symbol.Family != null ? symbol.Family.Name : symbol.Name; } catch { return Resources.StringTable.GetString222(); } }
        /// Lowest level of the document.
        private static Autodesk.Revit.DB.Level GetLowestLevel(Autodesk.Revit.DB.Document document) { try { return System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Cast<Autodesk.Revit.DB.Level>(new Autodesk.Revit.DB.FilteredElementCollector(document).OfClass(typeof(Autodesk.Revit.DB.Level))), level => level.Elevation)); } catch { return null; } }
        /// Millimeters to Revit's internal feet.
        internal static System.Double ToInternalMm(System.Double millimeters) { return Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(millimeters, Autodesk.Revit.DB.UnitTypeId.Millimeters); }
        /// First line of a message, trimmed.
        internal static System.String FirstLine(System.String text) { if (System.String.IsNullOrEmpty(text)) { return Resources.StringTable.GetString223(); } var lineEnd = text.IndexOf('\n'); return (lineEnd > 0 ? text.Substring(0, lineEnd) : text).Trim(); }
    }
    /// <summary>
    /// Keys are ';'-separated items of one parameter value. SplitList trims them, drops empty items
    /// and keeps the first of case-sensitive duplicates, so "a; b;;a" gives a and b. JoinUnique
    /// merges several values in first-seen order, so "a;b" and "b;c" give "a;b;c", and null input
    /// gives an empty string. GetSecondPart reads only the first key: "p0|p1|p2;q" gives p1, and a
    /// key with no '|' or an empty second part gives null. BuildKey joins host, part and index with
    /// a table separator and appends the suffix only when it is non-empty.
    /// </summary>
    public static class KeyList
    {
        /// <summary>
        /// SplitList and JoinUnique split on the literal ';' rather than this constant, so changing
        /// it does not change their parsing.
        /// </summary>
        public const System.Char Separator = ';';
        /// <summary>
        /// The same character GetSecondPart splits on, written there as a literal.
        /// </summary>
        public const System.Char Part = '|';
        /// Opening's own dependency key built from its parts.
        public static System.String BuildKey(System.String host, System.String part, System.Int32 index, System.String suffix) { var key = host + Resources.StringTable.GetString224() + part + Resources.StringTable.GetString224() + index; return System.String.IsNullOrEmpty(suffix) ? key : key + Resources.StringTable.GetString224() + suffix; }
        /// Keys of one parameter value joined by ';', trimmed and without duplicates.
        public static System.Collections.Generic.List<System.String> SplitList(System.String text) { var keys = new System.Collections.Generic.List<System.String>(); if (System.String.IsNullOrWhiteSpace(text)) { return keys; } foreach (var item in text.Split(';')) { var key = item.Trim(); if (key.Length > 0 && !System.Linq.Enumerable.Contains(keys, key, System.StringComparer.Ordinal)) { keys.Add(key); } } return keys; }
        /// Union of the keys of several values. Duplicates are removed;
        /// the original order stays stable.
        public static System.String JoinUnique(System.Collections.Generic.IEnumerable<System.String> values) { var keys = new System.Collections.Generic.List<System.String>(); foreach (var value in values ?? System.Linq.Enumerable.Empty<System.String>()) { foreach (var key in SplitList(value)) { if (!System.Linq.Enumerable.Contains(keys, key, System.StringComparer.Ordinal)) { keys.Add(key); } } } return System.String.Join(';'.ToString(), keys); }
        /// Second '|'-separated part of the first key, or null when there is none.
        public static System.String GetSecondPart(System.String text) { var keys = SplitList(text); if (keys.Count == 0) { return null; } var parts = keys[0].Split('|'); return parts.Length >= 2 && parts[1].Length > 0 ? parts[1] : null; }
    }
    /// <summary>
    /// FindUnmatched passes false for approved and shared, having already skipped covered instances
    /// and any instance sharing a key with a record. It leaves both search switches on when its
    /// options are null.
    /// </summary>
    public static class LocationFilter
    {
        /// <summary>
        /// Approved or shared items are always excluded. Otherwise Here and Link follow their
        /// switches, Gone is always included whatever the switches, and Unknown or any other value
        /// is excluded.
        /// </summary>
        public static System.Boolean ShouldInclude(System.Boolean approved, System.Boolean shared, ElementLocation location, System.Boolean searchInHost, System.Boolean searchInLinks) { if (approved | shared) { return false; } switch (location) { case ElementLocation.Here: return searchInHost; case ElementLocation.Link: return searchInLinks; case ElementLocation.Gone: return true; default: return false; } }
    }
}
