/*
 * Three enums, each with two named options numbered explicitly from zero.
 */
namespace App.Rebar
{
    public enum InterpolationMode
    {
        Linear = 0,
        Area = 1,
    }

    public enum ConflictPolicy
    {
        Replace = 0,
        Skip = 1,
    }

    public enum ValueSource
    {
        Selection = 0,
        Model = 1,
    }
}
