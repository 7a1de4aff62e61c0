/*
 * Builds a snapshot of the host document's own names and of its link instances, sorting each
 * top-level link into loaded or unloaded, while nested link types are gathered lazily on first
 * need. Callers pass file names that are matched against these sets to decide whether to search
 * for an element and in which documents. A result object carries the element, its document, its
 * link instance and a bounding box in host coordinates. Loaded links are held in three
 * index-aligned lists, and none of the lists is refreshed after construction. Most Revit calls are
 * wrapped so that a failure gives null, an empty string or a skipped entry.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Models
{
    /// Resolves elements across the host document and its loaded Revit links.
    public class LinkResolver
    {
        private readonly Document _host;
        /// <summary>
        /// Holds the host's title, path and, for workshared models, central path, each stored only
        /// if non-blank and not already matched.
        /// </summary>
        private readonly List<string> _hostNames;
        /// <summary>
        /// Index i here, in _loadedNames and in _loadedTypes always refers to the same link
        /// instance.
        /// </summary>
        private readonly List<RevitLinkInstance> _loaded;
        private readonly List<string[]> _loadedNames;
        private readonly List<ElementId> _loadedTypes;
        /// <summary>
        /// Type names of top-level links with no readable document, kept free of exact duplicates.
        /// </summary>
        private readonly List<string> _unloaded;
        /// <summary>
        /// Filled on first use by GetNestedLinks: key is the nested type name, value is its parent
        /// type name or null.
        /// </summary>
        private List<KeyValuePair<string, string>> _nested;

        /// <summary>
        /// With a null document every list stays empty, and FindElement always returns null.
        /// </summary>
        public LinkResolver(Document j)
        {
            _hostNames = new List<string>();
            _loaded = new List<RevitLinkInstance>();
            _loadedNames = new List<string[]>();
            _loadedTypes = new List<ElementId>();
            _unloaded = new List<string>();
            _host = j;
            if (j == null)
                return;
            AddName(_hostNames, TryGet(() => j.Title));
            AddName(_hostNames, TryGet(() => j.PathName));
            AddName(_hostNames, TryGet(() => GetCentralPath(j)));
            List<RevitLinkInstance> k;
            try
            {
                // If collecting link instances fails, only the host names are kept and Links and
                // UnloadedLinks stay empty.
                k = new FilteredElementCollector(j).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();
            }
            catch
            {
                return;
            }
            foreach (var link in k)
            {
                // Nested instances are left out here and reported through NestedLinks instead. If
                // the type cannot be read, IsNestedLink gets null, so the instance is treated as
                // top-level.
                if (IsNestedLink(GetLinkType(j, link)))
                    continue;
                var linked = (Document)null;
                try
                {
                    linked = link.GetLinkDocument();
                }
                catch
                {
                }
                // A link whose document is null or could not be read is recorded under its type
                // name, so several instances of one unloaded type give a single entry.
                if (linked == null)
                {
                    var path = GetLinkTypeName(j, link);
                    if (!string.IsNullOrEmpty(path) && !_unloaded.Contains(path))
                        _unloaded.Add(path);
                    continue;
                }
                // A loaded link is matched by its document title, its document path and its link
                // type name.
                var names = new List<string>();
                AddName(names, TryGet(() => linked.Title));
                AddName(names, TryGet(() => linked.PathName));
                AddName(names, GetLinkTypeName(j, link));
                _loaded.Add(link);
                _loadedNames.Add(names.ToArray());
                // An unreadable type id is stored as InvalidElementId, so the three parallel lists
                // keep the same length.
                _loadedTypes.Add(TryGet<ElementId>(() => link.GetTypeId()) ?? ElementId.InvalidElementId);
            }
        }

        /// The host document. May be null.
        public Document Host
        {
            get
            {
                return _host;
            }
        }

        /// Loaded link instances. Skips nested links.
        public IList<RevitLinkInstance> Links
        {
            get
            {
                return _loaded;
            }
        }

        /// Links that exist in the project but are not currently loaded.
        public IList<string> UnloadedLinks
        {
            get
            {
                return _unloaded;
            }
        }

        /// Names of nested-link types present in the host document.
        public IList<string> NestedLinks
        {
            get
            {
                // Returns a fresh list on each call, so caller changes never reach the cached
                // pairs.
                return GetNestedLinks().Select(j => j.Key).ToList();
            }
        }

        /// True when j matches the host document or any loaded link.
        public bool IsKnownFile(string j)
        {
            if (string.IsNullOrWhiteSpace(j))
                return false;
            // Host names are tried first, then every stored name of every loaded link.
            return IsHostFile(j) || _loadedNames.Any(k => k.Any(hj => NamesMatch(j, hj)));
        }

        /// True when j refers to a known-but-unloaded link.
        public bool IsUnloadedFile(string j)
        {
            if (string.IsNullOrWhiteSpace(j))
                return false;
            return _unloaded.Any(k => NamesMatch(j, k));
        }

        /// Classifies j against the host, loaded, unloaded and nested links.
        public LoadState GetLinkStatus(string j)
        {
            return C.A(j, GetKnownNames(), _unloaded, GetNestedLinks().Select(k => k.Key));
        }

        /// Builds a description of <c>j</c> from its load state. Nested links
        /// carry the name of their parent link.
        public string ResolveLinkName(string j)
        {
            var kind = GetLinkStatus(j);
            string parentPath = null;
            if (kind == LoadState.Nested)
            {
                // Takes the parent of the first nested entry whose name matches j. The parent can
                // be null when it could not be read.
                parentPath = GetNestedLinks().Where(k => NamesMatch(j, k.Key)).Select(k => k.Value).FirstOrDefault();
            }
            // Only an Unknown name gets the nested link names that match neither the host nor a
            // loaded link; every other state passes null.
            var siblings = kind == LoadState.Unknown ? GetNestedLinks().Select(k => k.Key).Where(k => !IsKnownFile(k)) : null;
            return C.A(kind, j, parentPath, siblings);
        }

        /// Title of the linked document, or the link type name when it is not loaded.
        public string GetLinkTitle(RevitLinkInstance j)
        {
            // If the linked document is null or throws, the fallback is the type name, or the
            // instance name, or an empty string.
            if (j == null)
                return string.Empty;
            try
            {
                var linked = j.GetLinkDocument();
                if (linked != null)
                    return linked.Title;
            }
            catch
            { }
            return GetLinkTypeName(_host, j);
        }

        /// Looks up an element by number across the host and loaded links.
        /// k limits the search to documents matching the given file;
        /// unloaded and nested files give null, any other unmatched name
        /// searches every loaded document.
        public A FindElement(long j, string k = null)
        {
            // Without a host there is nothing to search.
            if (_host == null)
                return null;
            var type = Cloud.z.A(j);
            if (type == null)
                return null;
            // The state of k decides the search order; the first document that yields an element
            // wins.
            switch (GetLinkStatus(k))
            {
                case LoadState.Known:
                    {
                        // The host is tried only when k matches one of the host's names, and a
                        // miss there still falls through to matching links.
                        if (IsHostFile(k))
                        {
                            var a = BuildResult(_host, null, type, j);
                            if (a != null)
                                return a;
                        }
                        // Only links with a stored name matching k are searched, in the order they
                        // were collected.
                        for (var i = 0; i < _loaded.Count; i++)
                        {
                            if (!_loadedNames[i].Any(z => NamesMatch(k, z)))
                                continue;
                            var a2 = BuildResult(GetLinkDocument(_loaded[i]), _loaded[i], type, j);
                            if (a2 != null)
                                return ApplyCopies(a2, i);
                        }
                        return null;
                    }
                // Unloaded and nested files have no document to search, so the result is null
                // rather than a hit from another file.
                case LoadState.Unloaded:
                case LoadState.Nested:
                    return null;
                // Any other state searches the host first, then each loaded link in order.
                default:
                    var a3 = BuildResult(_host, null, type, j);
                    if (a3 != null)
                        return a3;
                    for (var i2 = 0; i2 < _loaded.Count; i2++)
                    {
                        var a4 = BuildResult(GetLinkDocument(_loaded[i2]), _loaded[i2], type, j);
                        if (a4 != null)
                            return ApplyCopies(a4, i2);
                    }
                    return null;
            }
        }

        private A ApplyCopies(A j, int k)
        {
            var type = _loadedTypes[k];
            // For example, three loaded instances sharing one type id give Copies 3. An invalid id
            // gives 1 rather than counting every other instance whose id was also invalid.
            j.Copies = type == null || type == ElementId.InvalidElementId ? 1 : _loadedTypes.Count(z => z == type);
            return j;
        }

        private bool IsHostFile(string j)
        {
            return _hostNames.Any(k => NamesMatch(j, k));
        }

        /// <summary>
        /// Used for classification: the host names followed by all names of all loaded links.
        /// </summary>
        private IEnumerable<string> GetKnownNames()
        {
            return _hostNames.Concat(_loadedNames.SelectMany(z => z));
        }

        private List<KeyValuePair<string, string>> GetNestedLinks()
        {
            // The list is cached after the first call even when it is empty or only partly filled
            // because the host is null or the collector threw, and it is never rebuilt.
            if (_nested != null)
                return _nested;
            _nested = new List<KeyValuePair<string, string>>();
            if (_host == null)
                return _nested;
            try
            {
                foreach (RevitLinkType k in new FilteredElementCollector(_host).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>())
                {
                    if (!IsNestedLink(k))
                        continue;
                    string text = null;
                    var name = (string)null;

                    try
                    {
                        name = k.Name;
                    }
                    catch
                    {
                        // Types whose name cannot be read are skipped, and so are types with blank
                        // names.
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(name))
                        continue;
                    try
                    {
                        // If the parent lookup fails, text stays null but the nested type is still
                        // recorded.
                        if (_host.GetElement(k.GetParentId()) is RevitLinkType revitLinkType)
                            text = revitLinkType.Name;
                    }
                    catch
                    {
                    }
                    // Names are deduplicated with NamesMatch, and the first parent seen for a name
                    // is kept.
                    if (!_nested.Any((z) => NamesMatch(z.Key, name)))
                        _nested.Add(new KeyValuePair<string, string>(name, text));
                }
            }
            catch
            {
            }
            return _nested;
        }

        /// <summary>
        /// Treats a null type, or one whose flag cannot be read, as not nested.
        /// </summary>
        private static bool IsNestedLink(RevitLinkType j)
        {
            if (j == null)
                return false;
            try
            {
                return j.IsNestedLink;
            }
            catch
            {
                return false;
            }
        }

        private static RevitLinkType GetLinkType(Document j, RevitLinkInstance k)
        {
            try
            {
                return j.GetElement(k.GetTypeId()) as RevitLinkType;
            }
            catch
            {
                return null;
            }
        }

        private static Document GetLinkDocument(RevitLinkInstance j)
        {
            try
            {
                return j.GetLinkDocument();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Non-workshared documents have no central path. Exceptions from here reach TryGet and
        /// become null.
        /// </summary>
        private static string GetCentralPath(Document j)
        {
            if (!j.IsWorkshared)
                return null;
            Autodesk.Revit.DB.ModelPath worksharingCentralModelPath = j.GetWorksharingCentralModelPath();
            if (worksharingCentralModelPath != null)
                return ModelPathUtils.ConvertModelPathToUserVisiblePath(worksharingCentralModelPath);
            return null;
        }

        /// <summary>
        /// Limited to reference types so that a failure can be shown as null; ElementId qualifies.
        /// </summary>
        private static T TryGet<T>(Func<T> j) where T : class
        {
            try
            {
                return j();
            }
            catch
            {
                return null;
            }
        }

        private static void AddName(List<string> j, string k)
        {
            if (string.IsNullOrWhiteSpace(k))
                return;
            // The normalised form only rejects names that normalise to nothing, and the raw name
            // is what gets stored.
            string s = NormalizeName(k);
            if (s.Length == 0)
                return;
            // Duplicates are detected with NamesMatch against the raw names already stored.
            if (!j.Any((z) => NamesMatch(z, k)))
                j.Add(k);
        }

        private A BuildResult(Document j, RevitLinkInstance k, ElementId l, long m)
        {
            // A null document, such as a link that gives no document at search time, or a missing
            // element gives null, so FindElement moves on to the next document.
            if (j == null)
                return null;
            Element element;
            try
            {
                element = j.GetElement(l);
            }
            catch
            {
                return null;
            }
            if (element == null)
                return null;
            // A null link k gives the element's own bounding box, and a link instance gives a box
            // mapped into host space.
            return new A { Element = element, Document = j, Link = k, Number = m, SourceTitle = j.Title, HostBox = GetTransformedBoundingBox(element, k) };
        }

        private static string GetLinkTypeName(Document j, RevitLinkInstance k)
        {
            try
            {
                // The link type name is preferred, with the instance name as fallback. Any
                // exception gives an empty string.
                if (j != null && j.GetElement(k.GetTypeId()) is RevitLinkType revitLinkType)
                    return revitLinkType.Name;
                return k.Name;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// Returns the bounding box of j transformed into host coordinates.
        /// For host elements (k == null) it returns the raw bounding box.
        /// For link elements the link instance's total transformation is
        /// applied to all eight bounding-box corners, giving an
        /// axis-aligned bounding box in host space.
        public static BoundingBoxXYZ GetTransformedBoundingBox(Element j, RevitLinkInstance k)
        {
            BoundingBoxXYZ bb;
            try
            {
                // Passing null asks for the model bounding box rather than one tied to a view.
                bb = j.get_BoundingBox(null);
            }
            catch
            {
                return null;
            }
            if (bb == null)
                return null;
            if (k == null)
                return bb;
            Transform total;
            try
            {
                total = k.GetTotalTransform();
            }
            catch
            {
                // If the transform cannot be read, the box is returned still in link coordinates.
                return bb;
            }
            // An identity transform skips the corner work and returns the same box object.
            if (total == null || total.IsIdentity)
                return bb;
            var min = bb.Min;
            var max = bb.Max;
            var corners = new[]
            {
                new XYZ(min.X, min.Y, min.Z),
                new XYZ(max.X, min.Y, min.Z),
                new XYZ(min.X, max.Y, min.Z),
                new XYZ(max.X, max.Y, min.Z),
                new XYZ(min.X, min.Y, max.Z),
                new XYZ(max.X, min.Y, max.Z),
                new XYZ(min.X, max.Y, max.Z),
                new XYZ(max.X, max.Y, max.Z),
            };
            // Seeded with extremes so that the first transformed corner sets all six bounds.
            double nMin = double.MaxValue, eMin = double.MaxValue, eMax = double.MinValue;
            double nMax = double.MinValue, zMin = double.MaxValue, zMax = double.MinValue;
            foreach (var c in corners)
            {
                // For example, a box from (0,0,0) to (2,1,1) turned 90° about Z maps (x,y) to
                // (-y,x). X then spans -1 to 0 and Y spans 0 to 2, giving min (-1,0,0) and max
                // (0,2,1).
                var t = total.OfPoint(c);
                nMin = Math.Min(nMin, t.X);
                nMax = Math.Max(nMax, t.X);
                eMin = Math.Min(eMin, t.Y);
                eMax = Math.Max(eMax, t.Y);
                zMin = Math.Min(zMin, t.Z);
                zMax = Math.Max(zMax, t.Z);
            }
            // The result stays axis-aligned in host space, so a rotation that is not a multiple of
            // 90° gives a box larger than the element.
            return new BoundingBoxXYZ
            {
                Min = new XYZ(nMin, eMin, zMin),
                Max = new XYZ(nMax, eMax, zMax),
            };
        }

        /// True when both names refer to the same file.
        public static bool NamesMatch(string j, string k)
        {
            return C.A(j, k);
        }

        /// Normalised form of a file name.
        public static string NormalizeName(string j)
        {
            return C.A(j);
        }
    }
}
