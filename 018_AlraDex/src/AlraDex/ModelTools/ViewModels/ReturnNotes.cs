using AlraDex.Core.Views;
using AlraDex.Core.Watch;

namespace AlraDex.ModelTools.ViewModels;

/// <summary>
/// Уведомления о возвращении того, что пропало, об имени и составе без разбора того, кто о них говорит.
/// </summary>
public static class ReturnNotes
{
    /// <summary>
    /// Key under which the phase notice is recorded in the GoneNotice and cleared again.
    /// </summary>
    public const string Phase = "стадия";
    public static string PhaseGone(string chosen) => "Выбранная стадия удалена в модели" + (chosen != null ? ", выбрана «" + chosen + "»." : ".");
    public static string PhaseBack(string name) => "Стадия «" + name + "» снова в модели и выбрана.";

    /// <summary>
    /// Notices are joined with Glue.Sentences.
    /// </summary>
    public static GoneNotice<long> Notice() => new GoneNotice<long>(null, Glue.Sentences, null);
}
