/*
 * Wraps a ClassificationRow for editing, with Conditions holding one ConditionViewModel per model
 * condition; AddCondition and RemoveCondition change the model list and the wrapper list together
 * so the two stay matched.
 */
using System.Collections.ObjectModel;
using Apartments.Core;

namespace AlraDex.Apartments.ViewModels
{
    /// <summary>
    /// One classification row: a result code plus its condition rules.
    /// </summary>
    public class ClassificationRowViewModel : RowBase
    {
        public ClassificationRow Model { get; }

        public ObservableCollection<ConditionViewModel> Conditions { get; } =
            new ObservableCollection<ConditionViewModel>();

        public ClassificationRowViewModel(ClassificationRow model)
        {
            // A null model is replaced by an empty ClassificationRow, so Model is never null
            // afterwards.
            Model = model ?? new ClassificationRow();
            foreach (var cond in Model.Conditions)
                Conditions.Add(new ConditionViewModel(cond));
        }

        public string Result
        {
            get { return Model.Result; }
            // The model is written before Notify, so listeners reading Result see the new value.
            set { Model.Result = value; Notify("Result"); }
        }

        public bool Enabled
        {
            get { return Model.Enabled; }
            set { Model.Enabled = value; Notify("Enabled"); }
        }

        public void AddCondition()
        {
            var model = new ConditionCell();
            Model.Conditions.Add(model);
            Conditions.Add(new ConditionViewModel(model));
        }

        public void RemoveCondition(ConditionViewModel condition)
        {
            // A null argument is ignored and changes neither list.
            if (condition == null)
                return;
            Model.Conditions.Remove(condition.Model);
            Conditions.Remove(condition);
        }

        public override string ToString()
        {
            return Result;
        }
    }
}
