/*
 * Turns one parameter, chosen by its id, into a FilterValue for a given Revit element, and falls
 * back to the element's type when the instance gives no usable value. The constructor decides once
 * how the parameter is looked up: a negative id becomes a built-in parameter, and any other id is
 * read as a ParameterElement's definition. GetParameterValue runs FindParameter and then Extract,
 * first on the instance and then on its type. Lookup failures come back as null rather than as
 * exceptions.
 */
using System.Globalization;
using App.Strings;
using Autodesk.Revit.DB;
using B;

namespace App.Isometry
{
    public sealed class ParameterValueResolver
    {
        private readonly Document _doc;
        /// <summary>
        /// At most one of these two is set. If neither is set, FindParameter returns null for every
        /// element.
        /// </summary>
        private readonly BuiltInParameter? _builtIn;
        private readonly Definition _definition;

        public ParameterValueResolver(Document document, ElementId parameterId)
        {
            _doc = document;

            long value = ElementIdConverter.ToInt64(parameterId);

            // Built-in parameters have negative ids in Revit, so the id maps straight onto the
            // enum and no element lookup is needed.
            if (value < 0)
            {
                _builtIn = (BuiltInParameter)(int)value;
                return;
            }

            var parameterElement = document.GetElement(parameterId) as ParameterElement;
            // If the id does not resolve to a ParameterElement, _definition stays null and nothing
            // will ever be found.
            _definition = parameterElement?.GetDefinition();
        }

        public FilterValue GetParameterValue(Element element)
        {
            if (element == null)
            {
                return null;
            }

            FilterValue direct = Extract(FindParameter(element));
            if (direct != null)
            {
                return direct;
            }

            // Reached when the instance lacks the parameter or its value is empty, so type-level
            // parameters still produce a result.
            Element type = null;
            try
            {
                type = _doc.GetElement(element.GetTypeId());
            }
            catch
            {
                // Type lookup is best effort for non-type elements.
            }

            return type == null ? null : Extract(FindParameter(type));
        }

        private Parameter FindParameter(Element element)
        {
            try
            {
                if (_builtIn.HasValue)
                {
                    return element.get_Parameter(_builtIn.Value);
                }

                return _definition == null ? null : element.get_Parameter(_definition);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Null means "no usable value", which is what lets GetParameterValue go on to the type.
        /// </summary>
        private FilterValue Extract(Parameter parameter)
        {
            if (parameter == null || !parameter.HasValue)
            {
                return null;
            }

            string valueString = null;
            try
            {
                // Read before the switch so that each numeric or id case can prefer Revit's
                // formatted text over the raw value.
                valueString = parameter.AsValueString();
            }
            catch
            {
                // Some storage types do not expose display strings.
            }

            switch (parameter.StorageType)
            {
                case StorageType.String:
                    string text = parameter.AsString();
                    // Blank text counts as missing, so an empty instance string falls through to
                    // the type's value.
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        return null;
                    }

                    return new FilterValue
                    {
                        Storage = StorageType.String,
                        Text = text,
                        Display = text
                    };

                case StorageType.Integer:
                    int integer = parameter.AsInteger();
                    return new FilterValue
                    {
                        Storage = StorageType.Integer,
                        Integer = integer,
                        Display = string.IsNullOrWhiteSpace(valueString) ? integer.ToString() : valueString
                    };

                case StorageType.Double:
                    double number = parameter.AsDouble();
                    return new FilterValue
                    {
                        Storage = StorageType.Double,
                        Number = number,
                        Display = string.IsNullOrWhiteSpace(valueString)
                            ? number.ToString(StringTable.GetString88(), CultureInfo.CurrentCulture)
                            : valueString
                    };

                case StorageType.ElementId:
                    ElementId id = parameter.AsElementId();
                    // An invalid id means the reference is unset, so it is treated like a missing
                    // value.
                    if (id == null || id == ElementId.InvalidElementId)
                    {
                        return null;
                    }

                    if (string.IsNullOrWhiteSpace(valueString))
                    {
                        // With no formatted string, the name of the referenced element is used as
                        // its label.
                        valueString = _doc.GetElement(id)?.Name;
                    }

                    return new FilterValue
                    {
                        Storage = StorageType.ElementId,
                        Id = id,
                        Display = string.IsNullOrWhiteSpace(valueString) ? ElementIdConverter.ToDisplayString(id) : valueString
                    };

                // Any other storage type gives null.
                default:
                    return null;
            }
        }
    }
}
