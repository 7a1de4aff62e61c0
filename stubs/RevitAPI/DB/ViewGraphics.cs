// Stand-in for Revit's API: a plain in-memory model, not Revit.
// What a view keeps about graphics: the filters applied to it with their overrides, visibility
// and on/off switch, the overrides of single elements, the elements hidden one by one, and for a
// template the parameters it controls (host-side set-up: `TemplateParameterIds`).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        private sealed class FilterUse
        {
            public OverrideGraphicSettings Overrides = new OverrideGraphicSettings();
            public bool Visible = true;
            public bool Enabled = true;
        }

        // In the order the filters were applied.
        private readonly List<KeyValuePair<ElementId, FilterUse>> _filterUses = new List<KeyValuePair<ElementId, FilterUse>>();
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _elementOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private readonly HashSet<ElementId> _hidden = new HashSet<ElementId>();
        private List<ElementId> _nonControlled = new List<ElementId>();

        /// <summary>Host-side set-up: the parameters a template can control (all controlled unless excluded).</summary>
        public List<ElementId> TemplateParameterIds { get; } = new List<ElementId>();

        public ICollection<ElementId> GetFilters() => _filterUses.Select(p => p.Key).ToList();

        /// <summary>Refused, as in Revit, for a view that takes no graphic overrides, an id that is no filter, a filter already there.</summary>
        public void AddFilter(ElementId filterElementId)
        {
            if (!TakesOverrides())
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view type does not support Visibility/Graphics Overrides.");
            }

            if (!(Document?.GetElement(filterElementId) is ParameterFilterElement) || Use(filterElementId) != null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The filter cannot be added to the view.");
            }

            _filterUses.Add(new KeyValuePair<ElementId, FilterUse>(filterElementId, new FilterUse()));
        }

        public void RemoveFilter(ElementId filterElementId) => _filterUses.Remove(_filterUses.First(p => p.Key == Applied(filterElementId)));

        public OverrideGraphicSettings GetFilterOverrides(ElementId filterElementId) => Use(Applied(filterElementId)).Overrides;

        public void SetFilterOverrides(ElementId filterElementId, OverrideGraphicSettings settings) => Use(Applied(filterElementId)).Overrides = settings;

        public bool GetFilterVisibility(ElementId filterElementId) => Use(Applied(filterElementId)).Visible;

        public void SetFilterVisibility(ElementId filterElementId, bool visibility) => Use(Applied(filterElementId)).Visible = visibility;

        public bool GetIsFilterEnabled(ElementId filterElementId) => Use(Applied(filterElementId)).Enabled;

        public void SetIsFilterEnabled(ElementId filterElementId, bool enable) => Use(Applied(filterElementId)).Enabled = enable;

        private bool TakesOverrides() =>
            ViewType != ViewType.DrawingSheet && ViewType != ViewType.Schedule && ViewType != ViewType.ProjectBrowser && ViewType != ViewType.SystemBrowser;

        public IList<ElementId> GetTemplateParameterIds() => TemplateParameterIds.ToList();

        public ICollection<ElementId> GetNonControlledTemplateParameterIds() => _nonControlled.ToList();

        public void SetNonControlledTemplateParameterIds(ICollection<ElementId> newSet) => _nonControlled = newSet.ToList();

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            _elementOverrides.TryGetValue(elementId, out OverrideGraphicSettings settings) ? settings : new OverrideGraphicSettings();

        /// <summary>Undone with the transaction that set it.</summary>
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            bool had = _elementOverrides.TryGetValue(elementId, out OverrideGraphicSettings before);
            _elementOverrides[elementId] = overrideGraphicSettings;
            Document?.Undo(() =>
            {
                if (had) _elementOverrides[elementId] = before;
                else _elementOverrides.Remove(elementId);
            });
        }

        public void HideElements(ICollection<ElementId> elementIdSet) => _hidden.UnionWith(elementIdSet);

        /// <summary>Refused, as in Revit, when one of the elements is not hidden in the view.</summary>
        public void UnhideElements(ICollection<ElementId> elementIdSet)
        {
            if (elementIdSet.Any(id => !_hidden.Contains(id)))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("An element is not hidden in the view.");
            }

            _hidden.ExceptWith(elementIdSet);
        }

        internal bool Hides(ElementId elementId) => _hidden.Contains(elementId);

        private FilterUse Use(ElementId filterElementId) => _filterUses.FirstOrDefault(p => p.Key == filterElementId).Value;

        private ElementId Applied(ElementId filterElementId) =>
            Use(filterElementId) != null ? filterElementId : throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to the view.");
    }
}
