/*
 * Copies room parameter values onto a finish element by name mappings, and lists the parameter
 * names bound to wall, floor or ceiling categories. CopyFinishParameters resolves each mapped pair
 * through FindParameter, then CopyValue writes according to the destination's storage type, with
 * AsText and HasSameDataType deciding compatibility. GetScheduleParameterNames gathers the
 * built-in Comments and Mark labels plus names of instance-bound parameters on those categories.
 */
namespace App.WallCutting;

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Planning;

/// <summary>
/// Copies room parameter values onto wall, floor and ceiling finish elements.
/// </summary>
public static class RoomParameterCopier
{
    /// <summary>
    /// Returns how many mappings were written. Null or incomplete mappings, missing parameters and
    /// incompatible types are skipped, and any null argument gives 0.
    /// </summary>
    public static int CopyFinishParameters(Element target, Room room, IEnumerable<RoomTarget> mappings)
    {
        if (target is null || room is null || mappings is null)
        {
            return 0;
        }

        int copied = 0;
        foreach (RoomTarget mapping in mappings)
        {
            if (mapping is null || !mapping.IsComplete)
            {
                continue;
            }

            // An exception is swallowed for this mapping only, so one failing parameter does not
            // stop the rest.
            try
            {
                Parameter source = FindParameter(room, mapping.Room, false);
                Parameter destination = FindParameter(target, mapping.Target, true);
                if (source is null || destination is null)
                {
                    continue;
                }

                if (CopyValue(source, destination))
                {
                    copied++;
                }
            }
            catch
            {
            }
        }

        return copied;
    }

    /// <summary>
    /// The source must hold a value and the destination must be writable. When several parameters
    /// share the trimmed name, the first usable one wins, and a null name or failed lookup yields
    /// null.
    /// </summary>
    private static Parameter FindParameter(Element element, string name, bool writable)
    {
        IList<Parameter> parameters;
        try
        {
            parameters = element.GetParameters(name.Trim());
        }
        catch
        {
            return null;
        }

        if (parameters is null)
        {
            return null;
        }

        foreach (Parameter parameter in parameters)
        {
            bool hasDefinition = parameter is not null && parameter.Definition is not null;
            if (!hasDefinition)
            {
                continue;
            }

            bool usable = writable ? !parameter.IsReadOnly : parameter.HasValue;
            if (usable)
            {
                return parameter;
            }
        }

        return null;
    }

    private static bool CopyValue(Parameter source, Parameter destination)
    {
        // The destination decides. Text accepts any source rendered as text, while integers need
        // an integer source. Doubles also need the same data type, so a length is never written
        // into an area, and ElementId destinations are never set.
        switch (destination.StorageType)
        {
            case StorageType.String:
                string text = AsText(source);
                return text is not null && destination.Set(text);

            case StorageType.Integer:
                return source.StorageType == StorageType.Integer
                    && destination.Set(source.AsInteger());

            case StorageType.Double:
                return source.StorageType == StorageType.Double
                    && HasSameDataType(source, destination)
                    && destination.Set(source.AsDouble());

            default:
                return false;
        }
    }

    private static string AsText(Parameter parameter)
    {
        switch (parameter.StorageType)
        {
            case StorageType.String:
                // An empty room value still counts, so it clears the target text, whereas
                // ElementId sources give null and are not copied.
                return parameter.AsString() ?? string.Empty;

            case StorageType.ElementId:
                return null;

            // Integer and double sources use their formatted display string.
            default:
                return parameter.AsValueString();
        }
    }

    private static bool HasSameDataType(Parameter source, Parameter destination)
    {
        try
        {
            return source.Definition.GetDataType()
                .Equals(destination.Definition.GetDataType());
        }
        catch
        {
            // A data type that cannot be read counts as a mismatch and blocks the copy.
            return false;
        }
    }

    public static List<string> GetScheduleParameterNames(Document document)
    {
        // The culture comparer drops duplicate names before sorting.
        HashSet<string> names = new(StringComparer.CurrentCulture);

        try
        {
            names.Add(LabelUtils.GetLabelFor(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS));
            names.Add(LabelUtils.GetLabelFor(BuiltInParameter.ALL_MODEL_MARK));
        }
        catch
        {
        }

        if (document is not null)
        {
            try
            {
                // Only instance bindings that include a wall, floor or ceiling category
                // contribute. A failure here keeps the names already gathered, and a null document
                // yields just the built-in labels.
                DefinitionBindingMapIterator iterator = document.ParameterBindings.ForwardIterator();
                while (iterator.MoveNext())
                {
                    Definition definition = iterator.Key;
                    if (definition is null || string.IsNullOrEmpty(definition.Name))
                    {
                        continue;
                    }

                    if (iterator.Current is not InstanceBinding binding
                        || !HasFinishCategory(binding.Categories))
                    {
                        continue;
                    }

                    names.Add(definition.Name);
                }
            }
            catch
            {
            }
        }

        return names
            .Where(name => !string.IsNullOrEmpty(name))
            .OrderBy(name => name, StringComparer.CurrentCulture)
            .ToList();
    }

    private static bool HasFinishCategory(CategorySet categories)
    {
        if (categories is null)
        {
            return false;
        }

        foreach (Autodesk.Revit.DB.Category category in categories)
        {
            // A null category maps to 0, which matches none of the three categories.
            long id = category is null ? 0L : AlraDex.Core.Elements.ElementIds.Number(category.Id);
            if (id == (long)BuiltInCategory.OST_Walls
                || id == (long)BuiltInCategory.OST_Floors
                || id == (long)BuiltInCategory.OST_Ceilings)
            {
                return true;
            }
        }

        return false;
    }
}
