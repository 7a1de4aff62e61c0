/*
 * Snapshot of the host application and one document for a call, with flags fixed at construction.
 * The active view and the selection are read from the application only while its active document
 * equals this one. Any failure yields null or an empty list.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace App.Store
{
    public sealed class UiContext
    {
        private View _view;
        private bool _viewRead;

        internal UiContext(UIApplication app, Document document, bool returned, bool viewActivated, bool inFront)
        {
            App = app;
            Document = document;
            Returned = returned;
            ViewActivated = viewActivated;
            InFront = inFront;
        }

        public UIApplication App { get; }

        public Document Document { get; }

        public bool Returned { get; }

        public bool ViewActivated { get; }

        public bool InFront { get; }

        // Read once, and only while the active document is this one.
        public View ActiveView
        {
            get
            {
                // The outcome of the first read, null included, is cached, so later reads never
                // query the application again.
                if (_viewRead)
                {
                    return _view;
                }

                _viewRead = true;
                try
                {
                    UIDocument uiDocument = App?.ActiveUIDocument;
                    _view = uiDocument != null && IsCurrent(uiDocument.Document) ? uiDocument.ActiveView : null;
                }
                catch
                {
                    _view = null;
                }

                return _view;
            }
        }

        /// <summary>
        /// Not cached: each call reads the current selection. It returns a new empty list when
        /// another document is active, when none is active, or when the call throws.
        /// </summary>
        public ICollection<ElementId> GetSelectedIds()
        {
            try
            {
                UIDocument uiDocument = App?.ActiveUIDocument;
                if (uiDocument != null && IsCurrent(uiDocument.Document))
                {
                    return uiDocument.Selection.GetElementIds();
                }
            }
            catch
            {
            }

            return new List<ElementId>();
        }

        private bool IsCurrent(Document document)
        {
            try
            {
                // Both documents must be non-null, and equality is left to the document's Equals.
                return Document != null && document != null && Document.Equals((object)document);
            }
            catch
            {
                return false;
            }
        }
    }
}
