using Autodesk.Revit.DB;

namespace PlanDimensions
{
    /// <summary>
    /// Resolves an element that is either from the current document or from a loaded Revit link document.
    /// </summary>
    public sealed class LinkedElementRef
    {
        /// <summary>
        /// Null for elements of the current document, in which case the mappings below return their
        /// input unchanged.
        /// </summary>
        private readonly Autodesk.Revit.DB.Transform _toHost;

        private LinkedElementRef(Autodesk.Revit.DB.Element element, Autodesk.Revit.DB.RevitLinkInstance link, Autodesk.Revit.DB.Transform toHost)
        {
            Element = element;
            Link = link;
            _toHost = toHost;
        }

        public Autodesk.Revit.DB.Element Element { get; }

        public Autodesk.Revit.DB.RevitLinkInstance Link { get; }

        public bool InLink => Link != null;

        public Autodesk.Revit.DB.Document Document => Element.Document;

        /// <summary>An element that belongs to the current document itself.</summary>
        public static LinkedElementRef ForElement(Autodesk.Revit.DB.Element element)
        {
            return element == null ? null : new LinkedElementRef(element, null, null);
        }

        /// <summary>An element belonging to a loaded link document, addressed through its link instance.</summary>
        public static LinkedElementRef ForLinkedElement(Autodesk.Revit.DB.Element element, Autodesk.Revit.DB.RevitLinkInstance link)
        {
            if(element == null || link == null)
            {
                return null;
            }

            Autodesk.Revit.DB.Transform transform;
            try
            {
                transform = link.GetTotalTransform();
            }
            catch
            {
                return null;
            }

            // A link whose transform cannot be read gives null, so every ref with InLink set
            // carries a transform.
            return transform == null ? null : new LinkedElementRef(element, link, transform);
        }

        /// <summary>
        /// Restores a linked element from its ids: link instance first, linked element second.
        /// </summary>
        public static LinkedElementRef FromIds(Autodesk.Revit.DB.Document document, long linkId, long elementId)
        {
            if(document == null)
            {
                return null;
            }

            try
            {
                // The link is looked up in the host and the element in that link's document. An
                // unloaded link has no link document, which gives null.
                var link = document.GetElement(B.ElementIdConverter.A(linkId)) as Autodesk.Revit.DB.RevitLinkInstance;
                var element = link?.GetLinkDocument()?.GetElement(B.ElementIdConverter.A(elementId));
                return element == null ? null : ForLinkedElement(element, link);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Another element of the same document, reusing this element's link coordinates.
        /// </summary>
        public LinkedElementRef WithElement(Autodesk.Revit.DB.Element element)
        {
            // Reuses this ref's link and transform, which is only meaningful for an element of the
            // same document.
            return element == null ? null : new LinkedElementRef(element, Link, _toHost);
        }

        /// <summary>Maps a point from the link into current-document coordinates.</summary>
        public Autodesk.Revit.DB.XYZ ToHostPoint(Autodesk.Revit.DB.XYZ point)
        {
            return point != null && _toHost != null ? _toHost.OfPoint(point) : point;
        }

        /// <summary>Maps a direction from the link into current-document coordinates.</summary>
        public Autodesk.Revit.DB.XYZ ToHostVector(Autodesk.Revit.DB.XYZ vector)
        {
            return vector != null && _toHost != null ? _toHost.OfVector(vector) : vector;
        }

        /// <summary>
        /// Converts a reference picked in a link document into a reference valid in the host document.
        /// </summary>
        public Autodesk.Revit.DB.Reference ToLinkReference(Autodesk.Revit.DB.Reference reference)
        {
            // Host elements need no conversion and are returned as is. A failed conversion gives
            // null, not the unconverted reference.
            if(reference == null || Link == null)
            {
                return reference;
            }

            try
            {
                return reference.CreateLinkReference(Link);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The location line of this element with its transform applied.</summary>
        public Autodesk.Revit.DB.Line GetHostLine()
        {
            // Only a straight location line is handled; any other location gives null.
            var line = (Element.Location as Autodesk.Revit.DB.LocationCurve)?.Curve as Autodesk.Revit.DB.Line;
            if(line == null || _toHost == null)
            {
                return line;
            }

            try
            {
                // Both endpoints are mapped and a new bound line is built in host coordinates.
                return Autodesk.Revit.DB.Line.CreateBound(ToHostPoint(line.GetEndPoint(0)), ToHostPoint(line.GetEndPoint(1)));
            }
            catch
            {
                return null;
            }
        }

        public string Name
        {
            get
            {
                string name;
                try
                {
                    name = Element.Name;
                }
                catch
                {
                    name = ea.MessageText.cm();
                }

                // Linked elements are labelled with their link name. Unreadable names fall back to
                // fixed text.
                if(Link == null)
                {
                    return ea.MessageText.aT() + name + ea.MessageText.at();
                }

                string linkName;
                try
                {
                    linkName = Link.Name;
                }
                catch
                {
                    linkName = ea.MessageText.cN();
                }

                return ea.MessageText.aT() + name + ea.MessageText.cn() + linkName + ea.MessageText.cO();
            }
        }

        public string Key
        {
            get
            {
                // Combining the link id with the element id keeps equal element ids from different
                // links distinct.
                return (Link == null ? ea.MessageText.bG() : B.ElementIdConverter.a(Link.Id)) + ea.MessageText.co() + B.ElementIdConverter.a(Element.Id);
            }
        }
    }
}
