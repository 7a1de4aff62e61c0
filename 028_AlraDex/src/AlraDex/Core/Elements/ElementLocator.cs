using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace AlraDex.Core.Elements
{
    /// <summary>
    /// Helpers that convert element ids to and from plain numbers.
    /// </summary>
    public static class ElementIds
    {
        public static long Number(this ElementId id)
        {
            // An invalid id maps to 0, the same as null. From never turns 0 back into an id.
            if (id == null || id == ElementId.InvalidElementId)
            {
                return 0;
            }

            return id.IntegerValue;
        }

        public static string Text(this ElementId id)
        {
            if (id == null)
            {
                return string.Empty;
            }

            // A null id gives empty text, but an invalid id gives "0".
            return Number(id).ToString(CultureInfo.InvariantCulture);
        }

        public static ElementId From(long number)
        {
            if (number <= 0)
            {
                return null;
            }

            // An ElementId is built from an int here, so larger numbers cannot name an element and
            // yield null, just as zero and negatives do.
            if (number > int.MaxValue)
            {
                return null;
            }

            return new ElementId((int)number);
        }

        public static bool TryParse(string text, out long number)
        {
            number = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Surrounding spaces are trimmed and a leading sign is accepted. Thousands separators
            // such as "1,000" are rejected, whatever the current culture.
            return long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
        }
    }

    /// <summary>
    /// An element resolved inside a host document or one of its loaded links.
    /// The source document is always taken from the element, never rediscovered by index.
    /// </summary>
    public class LocatedElement
    {
        public Element Element;
        public Document Document;
        public RevitLinkInstance Link;            // null when the element sits in the host
        public BoundingBoxXYZ HostBox;            // element box, after the link transform
        public string SourceTitle;
        public long Number;
        public bool InLink { get { return Link != null; } }
    }

    /// <summary>
    /// Resolves element numbers against the host document and its loaded links.
    ///
    /// An ElementId alone resolves only inside the document it is looked up in, so a
    /// linked element with the same numeric id is not found through the host document.
    /// Host and loaded links are the only sources, IDs are retained unchanged.
    /// </summary>
    public class ElementLocator
    {
        private readonly Document _host;
        private readonly List<RevitLinkInstance> _loaded = new List<RevitLinkInstance>();
        private readonly List<string> _unloaded = new List<string>();

        public ElementLocator(Document host)
        {
            _host = host;
            // Without a host both lists stay empty, and Locate always returns null.
            if (host == null)
            {
                return;
            }

            List<RevitLinkInstance> instances;
            try
            {
                instances = new FilteredElementCollector(host)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>()
                    .ToList();
            }
            catch
            {
                // If link collection fails, both lists stay empty, but the host can still be
                // searched.
                return;
            }

            foreach (RevitLinkInstance link in instances)
            {
                Document linked = null;
                // A link whose document cannot be read is treated the same as one that is not
                // loaded.
                try { linked = link.GetLinkDocument(); } catch { }
                if (linked == null)
                {
                    // known, but the file is not open right now
                    string name = TypeName(host, link);
                    // Several instances can share one link type, so each name is listed once.
                    if (!string.IsNullOrEmpty(name) && !_unloaded.Contains(name))
                    {
                        _unloaded.Add(name);
                    }
                    continue;
                }

                _loaded.Add(link);
            }
        }

        /// <summary>The host document this locator was built against.</summary>
        public Document Host { get { return _host; } }

        /// <summary>Links whose documents are open right now.</summary>
        public IList<RevitLinkInstance> Links { get { return _loaded; } }

        /// <summary>Link type names that are known but not loaded.</summary>
        public IList<string> UnloadedLinks { get { return _unloaded; } }

        /// <summary>True when the supplied file name names the host or a loaded link.</summary>
        public bool KnowsFile(string file)
        {
            if (string.IsNullOrWhiteSpace(file))
            {
                return false;
            }

            if (_host != null && SameFile(file, _host.Title))
            {
                return true;
            }

            return _loaded.Any(l => SameFile(file, TitleOf(l)));
        }

        /// <summary>True when the file name names a known link that is not loaded.</summary>
        public bool IsUnloadedFile(string file)
        {
            if (string.IsNullOrWhiteSpace(file))
            {
                return false;
            }

            return _unloaded.Any(name => SameFile(file, name));
        }

        /// <summary>Title of a link's linked document, falling back to the type/instance name.</summary>
        public string TitleOf(RevitLinkInstance link)
        {
            if (link == null)
            {
                return string.Empty;
            }

            try
            {
                Document doc = link.GetLinkDocument();
                if (doc != null)
                {
                    return doc.Title;
                }
            }
            catch
            {
            }

            // Once a link has been unloaded, its title comes from the type or instance name, so
            // hints still match by base name.
            return TypeName(_host, link);
        }

        /// <summary>
        /// Locates an element by number. The file name, when supplied, is searched first
        /// among the host and the loaded links; afterwards the host and then every loaded
        /// link are searched.
        /// </summary>
        public LocatedElement Locate(long number, string file = null)
        {
            if (_host == null)
            {
                return null;
            }

            ElementId id = ElementIds.From(number);
            if (id == null)
            {
                return null;
            }

            // With a hint, only the host or links whose titles match by base name are tried first.
            // A hit there wins over the same number found elsewhere.
            if (!string.IsNullOrWhiteSpace(file))
            {
                // a file name that names the host searches the host before the links
                if (SameFile(file, _host.Title))
                {
                    LocatedElement hostHit = Build(_host, null, id, number);
                    if (hostHit != null)
                    {
                        return hostHit;
                    }
                }

                foreach (RevitLinkInstance link in _loaded)
                {
                    if (!SameFile(file, TitleOf(link)))
                    {
                        continue;
                    }

                    // Links were gathered when the locator was built and may have unloaded since.
                    // Build returns null for a null document, so such a link is simply skipped.
                    LocatedElement hit = Build(link.GetLinkDocument(), link, id, number);
                    if (hit != null)
                    {
                        return hit;
                    }
                }
            }

            // The fallback order is always host first and then links in collector order, whether
            // or not a hint was given or matched. A hint that names an unloaded file therefore
            // falls through to this search.
            LocatedElement host2 = Build(_host, null, id, number);
            if (host2 != null)
            {
                return host2;
            }

            foreach (RevitLinkInstance link in _loaded)
            {
                LocatedElement hit = Build(link.GetLinkDocument(), link, id, number);
                if (hit != null)
                {
                    return hit;
                }
            }

            return null;
        }

        private LocatedElement Build(Document doc, RevitLinkInstance link, ElementId id, long number)
        {
            if (doc == null)
            {
                return null;
            }

            Element element;
            try
            {
                element = doc.GetElement(id);
            }
            catch
            {
                return null;
            }

            // A number that is absent from this document gives null, so the caller moves on to the
            // next source.
            if (element == null)
            {
                return null;
            }

            return new LocatedElement
            {
                Element = element,
                Document = doc,
                Link = link,
                Number = number,
                SourceTitle = doc.Title,
                HostBox = HostBoundingBox(element, link)
            };
        }

        private static string TypeName(Document host, RevitLinkInstance link)
        {
            try
            {
                if (host != null)
                {
                    // The link type name is preferred to the instance name. If the type cannot be
                    // resolved, the instance name is used instead.
                    RevitLinkType type = host.GetElement(link.GetTypeId()) as RevitLinkType;
                    if (type != null)
                    {
                        return type.Name;
                    }
                }

                return link.Name;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Box expressed in the host frame. Transform.OfPoint applied to
        /// the eight corners of the element box, with Min/Max rebuilt from the results.
        /// </summary>
        public static BoundingBoxXYZ HostBoundingBox(Element element, RevitLinkInstance link)
        {
            BoundingBoxXYZ box;
            try
            {
                // A null view asks for the model-space box, not one clipped to a view.
                box = element.get_BoundingBox(null);
            }
            catch
            {
                return null;
            }

            if (box == null)
            {
                return null;
            }

            if (link == null)
            {
                return box;
            }

            Transform tf;
            try
            {
                tf = link.GetTotalTransform();
            }
            catch
            {
                // If the transform cannot be read, the box is returned in the link's own frame
                // rather than dropped.
                return box;
            }

            // With an identity transform the link frame equals the host frame, so the element's
            // own box is returned as it is.
            if (tf == null || tf.IsIdentity)
            {
                return box;
            }

            XYZ min = box.Min;
            XYZ max = box.Max;
            XYZ[] corners = new[]
            {
                new XYZ(min.X, min.Y, min.Z), new XYZ(max.X, min.Y, min.Z),
                new XYZ(min.X, max.Y, min.Z), new XYZ(max.X, max.Y, min.Z),
                new XYZ(min.X, min.Y, max.Z), new XYZ(max.X, min.Y, max.Z),
                new XYZ(min.X, max.Y, max.Z), new XYZ(max.X, max.Y, max.Z)
            };

            // The extremes start at the opposite limits so that the first mapped corner sets all
            // six values.
            double mnX = double.MaxValue, mnY = double.MaxValue, mnZ = double.MaxValue;
            double mxX = double.MinValue, mxY = double.MinValue, mxZ = double.MinValue;
            foreach (XYZ corner in corners)
            {
                // Every corner is mapped because a rotation changes which corner ends up at the
                // extremes. The result is axis-aligned in the host frame, so for a rotated link it
                // can enclose more than the element does.
                XYZ p = tf.OfPoint(corner);
                mnX = Math.Min(mnX, p.X); mxX = Math.Max(mxX, p.X);
                mnY = Math.Min(mnY, p.Y); mxY = Math.Max(mxY, p.Y);
                mnZ = Math.Min(mnZ, p.Z); mxZ = Math.Max(mxZ, p.Z);
            }

            return new BoundingBoxXYZ
            {
                Min = new XYZ(mnX, mnY, mnZ),
                Max = new XYZ(mxX, mxY, mxZ)
            };
        }

        /// <summary>
        /// Names are matched on the base name,
        /// so path and extension differences never block a match.
        /// </summary>
        public static bool SameFile(string one, string other)
        {
            // An empty name never matches anything, not even another empty name.
            if (string.IsNullOrEmpty(one) || string.IsNullOrEmpty(other))
            {
                return false;
            }

            return string.Equals(BaseName(one), BaseName(other), StringComparison.OrdinalIgnoreCase);
        }

        public static string BaseName(string value)
        {
            string text = (value ?? string.Empty).Trim();
            int slash = text.LastIndexOfAny(new[] { '\\', '/' });
            if (slash >= 0)
            {
                text = text.Substring(slash + 1);
            }

            int dot = text.LastIndexOf('.');
            // Only a dot after the first character counts as an extension, so "Tower.v2.rvt" gives
            // "Tower.v2" and ".rvt" stays whole. Together with the slash cut, "C:\a\Tower.rvt"
            // gives "Tower".
            return dot > 0 ? text.Substring(0, dot) : text;
        }
    }
}
