namespace AlraDex.SystemSchemes.Models
{
    /// <summary>
    /// Вид систем, он же номер вкладки окна: порядок членов менять нельзя.
    /// </summary>
    public enum SchemeKind
    {
        Ventilation,
        Piping,
        Electrical
    }

    /// <summary>Из чего собираются схемы электрики.</summary>
    public enum ElectricalMode
    {
        Parameter,
        Panels,
        Circuits
    }
}
