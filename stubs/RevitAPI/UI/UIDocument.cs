// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: made by UIApplication.Open(document). ShowElements and RequestViewChange
// only record what they were asked (ShownElementIds, RequestedView).
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    public class UIDocument
    {
        private View _activeView;
        private readonly List<View> _open = new List<View>();

        public UIDocument(Document document, UIApplication application)
        {
            Document = document;
            Application = application;
            Selection = new Selection.Selection(document);
        }

        public Document Document { get; }

        public UIApplication Application { get; }

        public Selection.Selection Selection { get; }

        public View ActiveView
        {
            get => _activeView;
            set
            {
                if (value == null || value.Document != Document)
                {
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not a view of this document.");
                }

                _activeView = value;
                Document.ActiveView = value;
                if (!_open.Contains(value))
                {
                    _open.Add(value);
                }
            }
        }

        /// <summary>Host-side: what ShowElements was last asked to show.</summary>
        public IList<ElementId> ShownElementIds { get; private set; } = new List<ElementId>();

        /// <summary>Host-side: the view RequestViewChange last asked for.</summary>
        public View RequestedView { get; private set; }

        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("No elements to show.");
            }

            ShownElementIds = elementIds.ToList();
        }

        public void ShowElements(ElementId elementId) => ShowElements(new List<ElementId> { elementId });

        public void RequestViewChange(View view) => RequestedView = view;

        /// <summary>The views open in Revit: each view that was made active.</summary>
        public IList<UIView> GetOpenUIViews() => _open.Select(v => new UIView(v.Id)).ToList();

        public void RefreshActiveView()
        {
        }
    }
}
