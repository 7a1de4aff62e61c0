// Stand-in for Revit's API: a plain in-memory model, not Revit.
// The type parameter (SYMBOL_ID_PARAM) of an element reads its TypeId.
namespace Autodesk.Revit.DB
{
    /// <summary>A test of one parameter's value.</summary>
    public abstract class FilterRule
    {
        internal abstract bool Passes(Element element);
    }

    public static class ParameterFilterRuleFactory
    {
        public static FilterRule CreateEqualsRule(ElementId parameter, ElementId value) => new IdEqualsRule(parameter, value);

        private sealed class IdEqualsRule : FilterRule
        {
            private readonly BuiltInParameter _parameter;
            private readonly ElementId _value;

            public IdEqualsRule(ElementId parameter, ElementId value)
            {
                _parameter = (BuiltInParameter)parameter.Value;
                _value = value;
            }

            internal override bool Passes(Element element) =>
                (_parameter == BuiltInParameter.SYMBOL_ID_PARAM ? element.GetTypeId() : element.get_Parameter(_parameter)?.AsElementId()) == _value;
        }
    }

    /// <summary>Elements whose parameter passes the rule.</summary>
    public class ElementParameterFilter : ElementFilter
    {
        private readonly FilterRule _rule;

        public ElementParameterFilter(FilterRule rule)
        {
            _rule = rule;
        }

        public override bool PassesFilter(Element element) => _rule.Passes(element);
    }
}
