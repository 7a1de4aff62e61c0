namespace Colorizing
{
    /// <summary>
    /// Values follow declaration order, so reordering members changes any stored or cast numbers.
    /// </summary>
    public enum CompareOperator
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
