/*
 * Resolves one parameter, given by its id, to a ParamValue for any element. The constructor
 * decides once whether the id is a built-in parameter or a project parameter definition. Find
 * looks that parameter up on an element, and the private Read turns it into a typed value with
 * display text. The public Read tries the instance first and falls back to the element's type, so
 * a blank instance value is taken from the type.
 */
namespace AlraDex.SystemSchemes.Services
{
    using System.Globalization;
    using Autodesk.Revit.DB;
    using AlraDex.Core.Elements;
    using AlraDex.SystemSchemes.Models;

    /// <summary>
    /// Читает значение параметра с любого элемента, а если его нет — с его типа.
    /// </summary>
    public sealed class ParamReader
    {
        private readonly Document _doc;
        /// <summary>
        /// Set only for built-in parameters; when it has a value, _definition stays null and is
        /// never consulted.
        /// </summary>
        private readonly BuiltInParameter? _builtIn;
        private readonly Definition _definition;

        public ParamReader(Document doc, ElementId parameterId)
        {
            _doc = doc;
            long number = ElementIds.Number(parameterId);

            // Negative id numbers are built-in parameters, so the number is cast straight to
            // BuiltInParameter and no element lookup is done.
            if (number < 0)
            {
                // встроенный параметр
                _builtIn = (BuiltInParameter)(int)number;
                return;
            }

            // If the id is not a ParameterElement, _definition stays null, Find returns null for
            // every element, and so every Read yields null.
            ParameterElement pe = doc.GetElement(parameterId) as ParameterElement;
            _definition = pe == null ? null : pe.GetDefinition();
        }

        /// <summary>Значение на элементе; если его нет — на типе. Null, если пусто.</summary>
        public ParamValue Read(Element element)
        {
            if (element == null)
            {
                return null;
            }

            // Null comes back here for a missing parameter, an unset one or blank text, and any of
            // these sends the lookup on to the type.
            ParamValue own = Read(Find(element));
            if (own != null)
            {
                return own;
            }

            // У экземпляра значения может не быть — тогда берем его с типа
            Element type = null;
            // GetElement on the type id either yields null or throws when there is no type; both
            // end as a null result.
            try { type = _doc.GetElement(element.GetTypeId()); }
            catch { /* нет типа */ }
            return type == null ? null : Read(Find(type));
        }

        private Parameter Find(Element element)
        {
            // Any exception from the lookup is treated as the parameter being absent.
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

        private ParamValue Read(Parameter parameter)
        {
            // HasValue false means unset, so it counts as empty just like a missing parameter.
            if (parameter == null || !parameter.HasValue)
            {
                return null;
            }

            string display = null;
            // AsValueString gives the formatted text where the parameter has one; a failure leaves
            // it null, and each branch below then falls back to its own formatting.
            try { display = parameter.AsValueString(); } catch { }

            switch (parameter.StorageType)
            {
                case StorageType.String:
                    string text = parameter.AsString();
                    // Whitespace-only text counts as empty, so Read(Element) moves on to the type.
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        return null;
                    }
                    return new ParamValue { Storage = StorageType.String, Text = text, Display = text };

                case StorageType.Integer:
                    int number = parameter.AsInteger();
                    return new ParamValue
                        {
                            Storage = StorageType.Integer,
                            Integer = number,
                            Display = string.IsNullOrWhiteSpace(display) ? number.ToString() : display
                        };

                case StorageType.Double:
                    double value = parameter.AsDouble();
                    // Without formatted text the raw double is shown with up to three decimals in
                    // the current culture, e.g. 1.23456 gives 1.235 and 2.0 gives 2.
                    return new ParamValue
                        {
                            Storage = StorageType.Double,
                            Number = value,
                            Display = string.IsNullOrWhiteSpace(display) ? value.ToString("0.###", CultureInfo.CurrentCulture) : display
                        };

                case StorageType.ElementId:
                    ElementId id = parameter.AsElementId();
                    // An unset reference is treated as empty rather than as a value.
                    if (id == null || id == ElementId.InvalidElementId)
                    {
                        return null;
                    }
                    if (string.IsNullOrWhiteSpace(display))
                    {
                        // Display falls back first to the name of the referenced element, then to
                        // the id text.
                        display = _doc.GetElement(id)?.Name;
                    }
                    return new ParamValue
                        {
                            Storage = StorageType.ElementId,
                            Id = id,
                            Display = string.IsNullOrWhiteSpace(display) ? ElementIds.Text(id) : display
                        };

                // Any other storage type yields no value.
                default:
                    return null;
            }
        }
    }
}
