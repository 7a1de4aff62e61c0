using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// Picking in the model from a tool window: the window steps aside while the user clicks in
    /// Revit, and comes back when the pick ends (Esc or «Готово»).
    /// </summary>
    public static class ModelPicker
    {
        /// <summary>What an element pick did to the selection.</summary>
        public sealed class PickResult
        {
            /// <summary>Why the pick could not run; null when it ran.</summary>
            public string Error;
            public bool Cancelled;
            public int Added;
            public int Removed;
            /// <summary>The number of elements selected after the pick.</summary>
            public int Total;
            public bool Changed { get { return Added > 0 || Removed > 0; } }
            public string Summary
            {
                get { return "Добавлено: " + Added + ", снято: " + Removed + ", выбрано всего: " + Total + "."; }
            }
        }

        /// <summary>The references a reference pick gave.</summary>
        public sealed class RefPickResult
        {
            public string Error;
            public bool Cancelled;
            public IList<Reference> References = new List<Reference>();
        }

        /// <summary>Lets only elements of the given categories be picked.</summary>
        public sealed class CategoryFilter : ISelectionFilter
        {
            private readonly HashSet<ElementId> _categories;

            public CategoryFilter(params BuiltInCategory[] categories)
            {
                _categories = new HashSet<ElementId>((categories ?? new BuiltInCategory[0]).Select(c => new ElementId(c)));
            }

            public bool AllowElement(Element element)
            {
                return element != null && element.Category != null && _categories.Contains(element.Category.Id);
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds the elements the user clicks to the current selection, which is where the result
        /// stays. <paramref name="filter"/> null lets any element be picked.
        /// </summary>
        public static PickResult Pick(Window owner, UIDocument uidoc, string prompt, ISelectionFilter filter)
        {
            var result = new PickResult();
            if (uidoc == null)
            {
                result.Error = "Нет открытого документа.";
                return result;
            }
            RefPickResult picked = PickReferences(owner, uidoc, ObjectType.Element, prompt, filter);
            result.Error = picked.Error;
            result.Cancelled = picked.Cancelled;
            var before = new HashSet<ElementId>(uidoc.Selection.GetElementIds());
            var after = new HashSet<ElementId>(before);
            foreach (Reference reference in picked.References)
                after.Add(reference.ElementId);
            result.Added = after.Count - before.Count;
            result.Total = after.Count;
            if (result.Added > 0)
                uidoc.Selection.SetElementIds(after.ToList());
            return result;
        }

        /// <summary>The references the user clicks, of elements or of elements inside links.</summary>
        public static RefPickResult PickReferences(Window owner, UIDocument uidoc, ObjectType kind, string prompt,
            ISelectionFilter filter)
        {
            var result = new RefPickResult();
            if (uidoc == null)
            {
                result.Error = "Нет открытого документа.";
                return result;
            }
            bool hidden = owner != null && owner.IsVisible;
            try
            {
                if (hidden) owner.Hide();
                result.References = uidoc.Selection.PickObjects(kind, filter, prompt ?? string.Empty)
                    ?? new List<Reference>();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                result.Cancelled = true;
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            finally
            {
                if (hidden)
                {
                    owner.Show();
                    owner.Activate();
                }
            }
            return result;
        }
    }
}
