/*
 * Turns the active window's selection into LocatedElement items carrying the element, its owning
 * document, number, source title and bounding box. References are tried first, because only they
 * carry the id inside a linked model; plain host ids are used only when references are unavailable
 * or resolve to nothing. A reference is matched to a link instance through locator.Links, and the
 * element is then fetched from that link's document. One key set drops duplicates across both
 * passes, with keys kept separate per model.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AlraDex.Core.Elements
{
    /// <summary>
    /// Разбор выделения активного окна Revit в элементы для веба.
    ///
    /// Ссылки на связи читаются здесь: восстановление элемента связи по ссылке из выделения.
    /// </summary>
    public static class SelectionReader
    {
        /// <summary>Состав связей можно читать.</summary>
        public static bool LinksReadable => true;

        /// <summary>
        /// Прочитать выделение: сначала ссылки - именно они приходят, когда пользователь выбрал элемент
        /// в связанной модели; иначе - id основной модели.
        /// </summary>
        public static List<LocatedElement> Read(UIDocument uidoc, ElementLocator locator)
        {
            // Callers always get a list, empty on missing inputs, never null.
            var result = new List<LocatedElement>();
            if (uidoc == null || uidoc.Document == null || locator == null)
            {
                return result;
            }

            // Shared by both passes so an element is added once.
            var seen = new HashSet<string>(System.StringComparer.Ordinal);

            IList<Reference> references = null;
            try
            {
                // Failure leaves references null and goes straight to the id pass.
                references = uidoc.Selection.GetReferences();
            }
            catch
            {
                // выделение пока недоступно
            }

            if (references != null)
            {
                foreach (var reference in references)
                {
                    var item = FromReference(uidoc.Document, locator, reference);
                    if (item != null && seen.Add(Key(item)))
                    {
                        result.Add(item);
                    }
                }

                // Any resolved reference ends the read; the id pass runs only if references gave
                // nothing.
                if (result.Count > 0)
                {
                    return result;
                }
            }

            ICollection<ElementId> ids;
            try
            {
                ids = uidoc.Selection.GetElementIds();
            }
            catch
            {
                // Result is necessarily empty here, since a non-empty result already returned
                // above.
                return result;
            }

            // A null id collection is treated as empty.
            foreach (var id in ids ?? new List<ElementId>())
            {
                var item = FromHostId(uidoc.Document, id);
                if (item != null && seen.Add(Key(item)))
                {
                    result.Add(item);
                }
            }

            return result;
        }

        /// <summary>
        /// Ключ для отбрасывания повторов.
        ///
        /// Свой у каждой модели: одно и то же число в своей модели и в связанной - разные элементы, и склеивать их
        /// нельзя.
        /// </summary>
        private static string Key(LocatedElement item)
        {
            // Host items use the prefix "0" and linked ones the link instance id's text, so
            // element 123 gives "0:123" in the host and "<link id text>:123" inside a link, and
            // the two stay separate.
            return (item.InLink ? ElementIds.Text(item.Link.Id) : "0") + ":" + item.Number;
        }

        /// <summary>
        /// Invalid ids, lookup exceptions and missing elements all give null, which the caller
        /// skips.
        /// </summary>
        private static LocatedElement FromHostId(Document doc, ElementId id)
        {
            if (doc == null || id == null || id == ElementId.InvalidElementId)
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

            if (element == null)
            {
                return null;
            }

            return new LocatedElement
            {
                Element = element,
                Document = doc,
                Number = ElementIds.Number(id),
                SourceTitle = doc.Title,
                HostBox = ElementLocator.HostBoundingBox(element, null)
            };
        }

        /// <summary>Найти и восстановить, кто выбран - основная модель или элемент в связи.</summary>
        private static LocatedElement FromReference(Document doc, ElementLocator locator, Reference reference)
        {
            if (reference == null)
            {
                return null;
            }

            var linkedId = reference.LinkedElementId;
            // Without a linked id the reference points at a host element.
            if (linkedId == null || linkedId == ElementId.InvalidElementId)
            {
                return FromHostId(doc, reference.ElementId);
            }

            RevitLinkInstance link = null;
            // The reference's ElementId is the link instance in the host; the first matching entry
            // in locator.Links is used.
            foreach (var candidate in locator.Links)
            {
                if (candidate.Id == reference.ElementId)
                {
                    link = candidate;
                    break;
                }
            }

            if (link == null)
            {
                // No matching link instance: the id is read as a host element instead.
                return FromHostId(doc, reference.ElementId);
            }

            Document linkDoc;
            try
            {
                linkDoc = link.GetLinkDocument();
            }
            catch
            {
                return null;
            }

            if (linkDoc == null)
            {
                // Without a link document the linked element cannot be fetched, so it is skipped.
                return null;
            }

            Element element;
            try
            {
                element = linkDoc.GetElement(linkedId);
            }
            catch
            {
                return null;
            }

            if (element == null)
            {
                return null;
            }

            // Document and SourceTitle come from the link document and Number from the linked id,
            // while HostBox is computed with the link instance passed in.
            return new LocatedElement
            {
                Element = element,
                Document = linkDoc,
                Link = link,
                Number = ElementIds.Number(linkedId),
                SourceTitle = linkDoc.Title,
                HostBox = ElementLocator.HostBoundingBox(element, link)
            };
        }
    }
}
