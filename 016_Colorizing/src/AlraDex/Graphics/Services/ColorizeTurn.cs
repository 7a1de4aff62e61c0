namespace AlraDex.Graphics.Services
{
    /// <summary>
    /// None is the zero value, so an unset ColorizeTurn field reads as None.
    /// </summary>
    public enum ColorizeTurn
    {
        None,
        Undone,
        Back,
        BackChanged,
        Doubt
    }
}
