using System.Collections.ObjectModel;
using ApartmentImport;

namespace AlraDex.Apartments.ViewModels
{
    /// <summary>One rule over the list: an ordered set of conditions writing one classification label.</summary>
    public class ClassificationRowViewModel : RowBase
    {
        public ClassificationRowModel Model { get; }
        /// <summary>The conditions, one card each in the rule's order.</summary>
        public ObservableCollection<ConditionViewModel> Conditions { get; } = new ObservableCollection<ConditionViewModel>();
        public ClassificationRowViewModel(ClassificationRowModel model)
        {
            // A null model is replaced with a fresh one.
            Model = model ?? new ClassificationRowModel();
            // One card for each existing condition, in the model's order.
            foreach (var condition in Model.Conditions) Conditions.Add(new ConditionViewModel(condition));
        }
        /// <summary>The label the rule writes.</summary>
        public string Result
        {
            get => Model.Result;
            set { Model.Result = value; Notify(nameof(Result)); }
        }
        public bool Enabled
        {
            get => Model.Enabled;
            set { Model.Enabled = value; Notify(nameof(Enabled)); }
        }
        /// <summary>Appends an empty condition and shows it.</summary>
        public void AddCondition()
        {
            var condition = new ConditionModel();
            // The model and the card list are both appended at the end, so their positions stay
            // matched.
            Model.Conditions.Add(condition);
            Conditions.Add(new ConditionViewModel(condition));
        }
        public void RemoveCondition(ConditionViewModel condition)
        {
            // A null condition is ignored. Otherwise it is removed from both lists so they stay in
            // step.
            if (condition == null) return;
            Model.Conditions.Remove(condition.Model);
            Conditions.Remove(condition);
        }
        public override string ToString() => Result;
    }
}
