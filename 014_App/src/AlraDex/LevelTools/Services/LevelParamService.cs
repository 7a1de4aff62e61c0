using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;
using App.Cells;

namespace AlraDex.LevelTools.Services
{
    /// <summary>
    /// Этаж и секция в текстовый параметр: этаж это имя уровня элемента, секция это имя области
    /// видимости, в плане которой стоит центр его габарита.
    /// </summary>
    public static class LevelParamService
    {
        /// <summary>Level parameters read when the element has no level of its own, in this order.</summary>
        private static readonly BuiltInParameter[] LevelParameters =
        {
            BuiltInParameter.FAMILY_LEVEL_PARAM,
            BuiltInParameter.FAMILY_BASE_LEVEL_PARAM,
            BuiltInParameter.WALL_BASE_CONSTRAINT,
            BuiltInParameter.SCHEDULE_LEVEL_PARAM
        };

        public static bool HasSections(Document doc)
        {
            return SectionIds(doc).Count > 0;
        }

        /// <summary>The model's volumes of interest (scope boxes): its sections.</summary>
        public static List<ElementId> SectionIds(Document doc)
        {
            if (doc == null)
            {
                return new List<ElementId>();
            }
            return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_VolumeOfInterest)
                .WhereElementIsNotElementType().ToElementIds().ToList();
        }

        /// <summary>Instance text parameters of the project, Comments and Mark among them.</summary>
        public static List<string> TextParameters(Document doc)
        {
            return ProjectParameters.GetBoundParameterNames(doc, ValueKind.Text);
        }

        /// <summary>
        /// Writes the floor into <paramref name="levelParameter"/> and the section into
        /// <paramref name="sectionParameter"/>; an empty name is not written. One transaction for all.
        /// </summary>
        public static ParamFillResult Fill(Document doc, IList<Element> targets, string levelParameter, string sectionParameter)
        {
            ParamFillResult result = new ParamFillResult();
            if (doc == null || targets == null)
            {
                return result;
            }

            bool writesLevel = !string.IsNullOrWhiteSpace(levelParameter);
            List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(level => level.Elevation).ToList();
            // A scope box stands for its plan rectangle; nested ones give the smaller, as rooms do.
            List<RoomShape> sections = string.IsNullOrWhiteSpace(sectionParameter) ? new List<RoomShape>()
                : SectionIds(doc).Select(doc.GetElement).Select(Section).Where(shape => shape != null).ToList();

            Transaction transaction = ApiContext.Start(doc, "Этаж и секция в параметр");
            if (transaction == null)
            {
                result.Failures.Add(ApiContext.Refusal ?? string.Empty);
                return result;
            }
            using (transaction)
            {
                foreach (Element element in targets)
                {
                    XYZ point = ProjectParameters.GetElementPoint(element);
                    string level = writesLevel ? FloorOf(doc, element, levels, point) : null;
                    if (writesLevel && level == null)
                    {
                        result.NoLevel++;
                    }
                    RoomShape section = point == null ? null : RoomShape.FindContainingShape(sections, point.X, point.Y);

                    List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
                    if (level != null)
                    {
                        values.Add(new KeyValuePair<string, string>(levelParameter.Trim(), level));
                    }
                    if (section != null)
                    {
                        values.Add(new KeyValuePair<string, string>(sectionParameter.Trim(), section.Name));
                    }
                    if (values.Count > 0)
                    {
                        Write(element, values, result);
                    }
                }

                string failure;
                if (!ApiContext.Commit(transaction, out failure))
                {
                    result.Failures.Add(ApiContext.RolledBack("Revit отменил запись, модель не изменена.", failure));
                    result.Written = 0;
                }
            }
            return result;
        }

        /// <summary>Counts the element once: written, without such a parameter, or already holding the values.</summary>
        private static void Write(Element element, List<KeyValuePair<string, string>> values, ParamFillResult result)
        {
            bool written = false, missing = false, failed = false;
            foreach (KeyValuePair<string, string> value in values)
            {
                Parameter parameter = element.LookupParameter(value.Key);
                if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.String)
                {
                    missing = true;
                    continue;
                }
                if (string.Equals(parameter.AsString(), value.Value, StringComparison.Ordinal))
                {
                    continue;
                }
                try
                {
                    written |= parameter.Set(value.Value);
                }
                catch (Exception ex)
                {
                    failed = true;
                    result.Failures.Add(DependencyAnalyzer.DescribeElement(element) + ": " + ex.Message);
                }
            }

            if (written) result.Written++;
            if (missing) result.NoParameter++;
            if (!written && !missing && !failed) result.AlreadySet++;
        }

        /// <summary>
        /// The element's own level, else the first level parameter set, else the highest level at or
        /// below the centre of its box; null when there is none.
        /// </summary>
        private static string FloorOf(Document doc, Element element, List<Level> levels, XYZ point)
        {
            Level level = doc.GetElement(element.LevelId) as Level;
            foreach (BuiltInParameter id in LevelParameters)
            {
                if (level != null)
                {
                    break;
                }
                Parameter parameter = element.get_Parameter(id);
                level = parameter == null ? null : doc.GetElement(parameter.AsElementId()) as Level;
            }
            if (level == null && point != null)
            {
                level = levels.LastOrDefault(l => l.Elevation <= point.Z + LevelCalculator.Tolerance);
            }
            return level == null ? null : level.Name;
        }

        private static RoomShape Section(Element box)
        {
            BoundingBoxXYZ bounds = box == null ? null : box.get_BoundingBox(null);
            return bounds == null ? null : RoomShape.CreateRectangle(box.Name, Math.Min(bounds.Min.X, bounds.Max.X),
                Math.Min(bounds.Min.Y, bounds.Max.Y), Math.Max(bounds.Min.X, bounds.Max.X), Math.Max(bounds.Min.Y, bounds.Max.Y));
        }
    }
}
