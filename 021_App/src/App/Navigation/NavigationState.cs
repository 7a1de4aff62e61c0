/*
 * Defines three navigation states, with None as the default zero value.
 */
namespace App.Navigation
{
    public enum NavigationState
    {
        None = 0,
        Lost = 1,
        Back = 2
    }
}
