/*
 * Declares two enums listing service kinds and schedule sections.
 */
namespace App.Isometric
{
    public enum ServiceKind
    {
        Ventilation,
        Piping,
        Electrical
    }

    public enum ScheduleSection
    {
        Parameter,
        Panels,
        Circuits
    }
}
