/*
 * Wraps one ConditionCell for editing. Kind and Value write straight into the model and raise
 * change notices for the values that depend on them, so Hint, Error and HasError are worked out
 * again on each read rather than stored. Error checks the value only when it is not blank: numeric
 * kinds go through ClassifyService, two particular kinds are parsed as room conditions, and any
 * other kind is accepted as it stands.
 */
using Apartments.Core;
using AlraDex.Apartments.Services;
using System.Collections.Generic;

namespace AlraDex.Apartments.ViewModels
{
    public class ConditionViewModel : RowBase
    {
        /// <summary>The settings model this row edits.</summary>
        public ConditionCell Model { get; }
        /// <summary>
        /// A null model is replaced by a fresh ConditionCell, so Model is never null and the
        /// getters below need no null checks.
        /// </summary>
        public ConditionViewModel(ConditionCell model) { Model = model ?? new ConditionCell(); }
        public List<string> Kinds => ConditionKinds.All;
        public string Kind
        {
            get => Model.Kind;
            set
            {
                // A new kind can change which hint applies and how the value is checked, so the
                // derived values are announced along with Kind.
                Model.Kind = value;
                Notify(nameof(Kind)); Notify(LocalizedText.Messages.jR()); Notify(nameof(Hint));
                Notify(nameof(Error)); Notify(nameof(HasError));
            }
        }
        public string Value
        {
            get => Model.Value;
            set { Model.Value = value; Notify(nameof(Value)); Notify(nameof(Error)); Notify(nameof(HasError)); }
        }
        public string Hint
        {
            get
            {
                var kind = Model.Kind;
                // The kinds are tested in order and the first match picks the hint; any kind not
                // listed falls through to a default hint.
                if (kind == LocalizedText.Messages.NY() || kind == LocalizedText.Messages.Ny()) return LocalizedText.Messages.Uw();
                if (kind == LocalizedText.Messages.nC()) return LocalizedText.Messages.UX();
                if (kind == LocalizedText.Messages.na()) return LocalizedText.Messages.Ux();
                if (kind == LocalizedText.Messages.nB() || kind == LocalizedText.Messages.nb()) return LocalizedText.Messages.UY();
                return LocalizedText.Messages.Rp();
            }
        }
        public bool IsAreaCondition => Model.Kind == LocalizedText.Messages.nB() || Model.Kind == LocalizedText.Messages.nb();
        public string AreaSource
        {
            get => Model.AreaSource;
            set { Model.AreaSource = value; Notify(nameof(AreaSource)); }
        }
        public List<string> AreaSourcePresets => AreaPresets.Presets;
        public string Error
        {
            get
            {
                // A blank or whitespace value counts as no error, so a condition not yet filled in
                // is not flagged.
                if (string.IsNullOrWhiteSpace(Model.Value)) return null;
                if (ClassifyService.IsNumericKind(Model.Kind))
                    return ClassifyService.IsValidCondition(Model.Kind, Model.Value) ? null : LocalizedText.Messages.UZ();
                if (Model.Kind != LocalizedText.Messages.NY() && Model.Kind != LocalizedText.Messages.Ny())
                    return null;
                // The parsed conditions and the parse message are thrown away; only whether
                // parsing succeeded matters here.
                return RoomConditions.TryParse(Model.Value, out List<RoomCondition> _, out string _) ? null : LocalizedText.Messages.Qg();
            }
        }
        /// <summary>
        /// Runs the whole Error check again, including any parse, on every read.
        /// </summary>
        public bool HasError => !string.IsNullOrEmpty(Error);
        public override string ToString() => Model.Kind + LocalizedText.Messages.BA() + Model.Value;
    }
}
