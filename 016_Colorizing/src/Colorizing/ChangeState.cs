namespace Colorizing
{
    /// <summary>
    /// None is the zero value, so an unset ChangeState field reads as None.
    /// </summary>
    public enum ChangeState
    {
        None,
        Undone,
        Back,
        BackChanged,
        Doubt
    }
}
