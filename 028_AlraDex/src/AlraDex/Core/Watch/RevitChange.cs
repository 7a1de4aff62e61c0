using System.Collections.Generic;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AlraDex.Core.Watch
{
    /// <summary>
    /// One change of the document a watch answers — the application, the document and
    /// how the change came about — passed by reference so every caller sees the same
    /// instance.
    /// </summary>
    public sealed class RevitChange
    {
        private View _view;
        /// <summary>
        /// Separate from _view, because null is a valid cached answer and must not cause a second
        /// read.
        /// </summary>
        private bool _viewRead;

        internal RevitChange(UIApplication app, Document document,
            bool returned, bool viewActivated, bool inFront)
        {
            App = app;
            Document = document;
            Returned = returned;
            ViewActivated = viewActivated;
            InFront = inFront;
        }

        /// <summary>The application the change is for.</summary>
        public UIApplication App { get; }

        /// <summary>The document the change is for.</summary>
        public Document Document { get; }

        /// <summary>True when the document has returned to the foreground.</summary>
        public bool Returned { get; }

        /// <summary>
        /// True when the change was triggered by the active view changing.
        /// </summary>
        public bool ViewActivated { get; }

        /// <summary>
        /// True when <see cref="Document"/> is the document the interface is shown on.
        /// </summary>
        public bool InFront { get; }

        /// <summary>
        /// The active view of the interface, read on first use and kept from then on.
        ///
        /// Null when there is no active UI document to ask, or it is showing another
        /// document.
        /// </summary>
        public View ActiveView
        {
            get
            {
                if (_viewRead)
                    return _view;

                // Set before the read, so a read which throws is not retried and the null result
                // is kept.
                _viewRead = true;
                try
                {
                    UIDocument ui = App == null ? null : App.ActiveUIDocument;
                    // The view is only taken when the interface is showing this change's document;
                    // the interface may be on another document.
                    _view = ui != null && Same(ui.Document) ? ui.ActiveView : null;
                }
                catch
                {
                    _view = null;
                }
                return _view;
            }
        }

        /// <summary>
        /// The ids selected in <see cref="Document"/>, as the interface shows them.
        /// Empty when the interface shows another document or cannot be asked.
        /// </summary>
        public ICollection<ElementId> SelectedIds()
        {
            try
            {
                UIDocument ui = App == null ? null : App.ActiveUIDocument;
                // Selection is only read from the interface's own document, so a selection in
                // another document is never reported as this one's.
                if (ui != null && Same(ui.Document))
                    return ui.Selection.GetElementIds();
            }
            catch { }

            // A new empty list each time, so callers may change it without affecting later calls.
            return new List<ElementId>();
        }

        private bool Same(Document other)
        {
            // Equals on a closed document can throw, which counts as a different document.
            try { return Document != null && other != null && Document.Equals(other); }
            catch { return false; }
        }
    }
}
