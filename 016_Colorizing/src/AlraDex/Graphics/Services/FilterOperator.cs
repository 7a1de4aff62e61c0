/*
 * Names the comparison kinds a filter can apply, from equality through ordering.
 */
namespace AlraDex.Graphics.Services
{
    public enum FilterOperator
    {
        Equals,
        Contains,
        StartsWith,
        NotEmpty,
        Empty,
        Greater,
        Less
    }
}
