using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core.Localization;

namespace LevelEditing
{
    public static class PlanViewHelpers
    {
        /// <summary>Resolves the open plan and, when its view template controls the range, that
        /// template. Returns null for a missing document or a view that is not a plan.</summary>
        public static PlanViewState BuildPlanState(Document doc, View view)
        {
            ViewPlan plan = view as ViewPlan;
            // A missing document or a view that is not a plan yields null.
            if (doc == null || plan == null) { return null; }
            PlanViewState state = new PlanViewState { ActivePlan = plan, Plan = plan };

            ElementId templateId = plan.ViewTemplateId;
            // InvalidElementId means the view has no template.
            if (templateId != null && templateId != ElementId.InvalidElementId)
            {
                ViewPlan template = doc.GetElement(templateId) as ViewPlan;
                // Plan switches to the template only when it controls the range. Otherwise the
                // open plan is used even though a template is assigned.
                if (template != null && IsRangeControlledByTemplate(template)) { state.Plan = template; state.ByTemplate = true; state.TemplateName = template.Name; }
            }
            return state;
        }

        /// <summary>Template detection. Both conditions are required:
        ///
        /// - the View Range parameter must be among the template's parameters;
        /// - it must NOT be among the template's non-controlled parameters.</summary>
        public static bool IsRangeControlledByTemplate(View view)
        {
            if (view == null) { return false; }
            ElementId rangeParam = new ElementId(-1005162L); // the View Range parameter
            try
            {
                IList<ElementId> controlled = view.GetTemplateParameterIds();
                // A null parameter list, or one without the range parameter, means the template
                // does not control the range.
                if (controlled == null || !controlled.Any(x => x == rangeParam)) { return false; }

                ICollection<ElementId> nonControlled = view.GetNonControlledTemplateParameterIds();
                // A null non-controlled list counts as no exclusions, so the range is controlled.
                return nonControlled == null || !nonControlled.Any(x => x == rangeParam);
            }
            catch { return false; } // never break the dialog over a template probe
        }

        /// <summary>Every level in the model, highest first.</summary>
        public static List<Level> GetLevelsByElevation(Document doc)
        {
            if (doc == null) { return new List<Level>(); }
            // OrderByDescending is stable, so levels at equal elevation keep the collector's
            // order.
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderByDescending(x => x.Elevation).ToList();
        }

        /// <summary>
        /// Internal length units are feet, so 1.0 becomes 304.8 mm.
        /// </summary>
        public static double FromInternalUnits(double value) { return UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Millimeters); }

        /// <summary>
        /// The reverse conversion: 304.8 mm becomes 1.0 internal.
        /// </summary>
        public static double ToInternalUnits(double mm) { return UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters); }

        /// <summary>Localized text per view range error, joined into one message. Unknown errors fall
        /// back to the enum's own name. Null when there are none.</summary>
        public static string DescribeErrors(IList<PlanViewRangeError> errors)
        {
            // Null, rather than an empty string, signals that there is nothing to report.
            if (errors == null || errors.Count == 0) { return null; }
            List<string> messages = new List<string>();
            foreach (PlanViewRangeError error in errors)
            {
                switch (error)
                {
                    case PlanViewRangeError.LevelsTooClose: messages.Add(RB.Label("error.levels.too.close")); break;
                    case PlanViewRangeError.TopPlaneIsUnlimited: messages.Add(RB.Label("error.top.unlimited")); break;
                    case PlanViewRangeError.NoLevelsInModel: messages.Add(RB.Label("error.no.levels")); break;
                    case PlanViewRangeError.MissingRequiredParameters: messages.Add(RB.Label("error.missing.parameters")); break;
                    default: messages.Add(error.ToString()); break; // an error name this build does not know yet
                }
            }
            // Messages keep the order of the input errors.
            return string.Join(RB.Label("line.separator"), messages);
        }
    }
}
