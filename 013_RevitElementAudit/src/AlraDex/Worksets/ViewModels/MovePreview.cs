/*
 * Builds the preview shown before elements move to a workset. Update takes four inputs: the mode
 * (by categories or by selection), the element count, the target name and a kinds flag. It
 * rebuilds a MoveLook with a before plan and an after plan, rebuilds the caption, and then
 * notifies bindings of both. KindOf maps a category id to a MoveKinds value, and callers can
 * combine these values into the kinds flag. MoveLook.Of turns that flag into the plan parts marked
 * kept and the parts marked new. PlanLook holds one mark per drawn part; partitions are shown and
 * the added element is marked kept by default.
 */
using System.ComponentModel;
using AlraDex.Core.Views;

namespace AlraDex.Worksets.ViewModels
{
    /// <summary>Внешний вид предпросмотра переноса: что переезжает и во что.</summary>
    public sealed class MovePreview : INotifyPropertyChanged
    {
        /// <summary>
        /// Category ids compared in KindOf; both column ids map to the same drawing kind.
        /// </summary>
        private const long StructuralColumns = -2001330L;
        private const long Columns = -2000100L;
        private const long Walls = -2000011L;

        /// <summary>
        /// Starts in selection mode with no count and no target, so before any Update the selection
        /// frame is shown with the removed mark.
        /// </summary>
        private MoveLook _look = MoveLook.Of(false, 0, false, MoveKinds.None);
        private string _caption;
        
        public MoveLook Look { get { return _look; } }

        public string Caption { get { return _caption; } }
        
        /// <summary>Пересчитывает вид под выбор и строку над ним. Цели нет, пока набор не выбран.</summary>
        public void Update(bool byCategories, int count, string target, MoveKinds kinds)
        {
            // A null target means no workset has been chosen. The after plan then gets no new
            // marks, because MoveLook.Of sees hasTarget as false.
            _look = MoveLook.Of(byCategories, count, target != null, kinds);
            _caption = CaptionOf(byCategories, count, target);
            // Both names are raised after both fields are set, so a handler reading either
            // property sees the new pair.
            OnChanged("Look");
            OnChanged("Caption");
        }

        /// <summary>Какому изображению отвечает категория.</summary>
        public static MoveKinds KindOf(long category)
        {
            // Any id that is neither a column nor a wall id counts as Other; for example, an id of
            // 0 gives MoveKinds.Other.
            if (category == StructuralColumns || category == Columns) return MoveKinds.Columns;
            return category == Walls ? MoveKinds.Walls : MoveKinds.Other;
        }
        
        /// <summary>Подпись предпросмотра.</summary>
        public static string CaptionOf(bool byCategories, int count, string target)
        {
            // An empty count is checked before a missing target, so count 0 with a null target
            // asks the user to mark categories or select elements first.
            if (byCategories && count == 0) return "Отметьте категории: в набор переедут все их элементы по всей модели.";
            if (!byCategories && count == 0) return "Выделите элементы в модели: в набор переедут только они.";
            if (target == null) return "Выберите, в какой набор переносить.";
            return byCategories
                ? "В «" + target + "» переедут все элементы отмеченных категорий по всей модели: " + count + ". " +
                  "Размеры и марки остаются в наборе своего вида."
                : "В «" + target + "» переедут выделенные элементы: " + count + ". " +
                  "Размеры и марки остаются в наборе своего вида.";
        }

        public event PropertyChangedEventHandler PropertyChanged;
        
        private void OnChanged(string name)
        {
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>Внешний вид одного состояния плана.</summary>
    public sealed class PlanLook
    {
        /// <summary>Стены.</summary>
        public SchemeMark Walls { get; set; }

        /// <summary>Показаны ли перегородки.</summary>
        public bool PartsShown { get; set; } = true;

        /// <summary>Первые две перегородки.</summary>
        public SchemeMark Parts { get; set; }

        /// <summary>Третья перегородка.</summary>
        public SchemeMark Part3 { get; set; }

        /// <summary>Первая колонна.</summary>
        public SchemeMark Column1 { get; set; }
        
        /// <summary>Остальные колонны.</summary>
        public SchemeMark Columns { get; set; }
        
        /// <summary>Дополнительный элемент.</summary>
        public SchemeMark Added { get; set; } = SchemeMark.Kept;
        
        /// <summary>Показан ли дополнительный элемент.</summary>
        public bool AddedShown { get; set; }
        
        /// <summary>Прочий элемент.</summary>
        public SchemeMark Other { get; set; }
        
        /// <summary>Показан ли прочий элемент.</summary>
        public bool OtherShown { get; set; }
    }

    /// <summary>Внешний вид предпросмотра: как выглядит модель сейчас и как после переноса.</summary>
    public sealed class MoveLook
    {
        public PlanLook Before { get; private set; }
        
        public PlanLook After { get; private set; }
        
        public bool SelectionShown { get; private set; }
        
        public SchemeMark Selection { get; private set; }
        
        public static MoveLook Of(bool byCategories, int count, bool hasTarget, MoveKinds kinds)
        {
            // The other element is drawn in both plans from the start; its mark stays at the
            // default unless the Other kind is present.
            PlanLook before = new PlanLook { OtherShown = true };
            PlanLook after = new PlanLook { OtherShown = true };
            // The after plan gets new marks only when there is something to move and somewhere to
            // move it. For example, count 5 with no target leaves the after plan identical to the
            // before plan.
            bool changing = count > 0 && hasTarget;
            // In selection mode the kinds flag is ignored: the first partitions and the first
            // column stand for the picked elements, and the selection frame is drawn around them.
            if (!byCategories)
            {
                if (changing)
                {
                    after.Parts = SchemeMark.New;
                    after.Column1 = SchemeMark.New;
                }
                return new MoveLook
                {
                    Before = before,
                    After = after,
                    SelectionShown = true,
                    Selection = count > 0 ? SchemeMark.Selected : SchemeMark.Removed
                };
            }

            // Each kind flag marks its own group. For example, kinds = Walls | Columns with count
            // 3 and a target marks the walls, all partitions and all columns as kept before and
            // new after, while Other stays at the default.
            if (count > 0)
            {
                if ((kinds & MoveKinds.Walls) != 0)
                {
                    before.Parts = before.Part3 = before.Walls = SchemeMark.Kept;
                    if (changing) after.Parts = after.Part3 = after.Walls = SchemeMark.New;
                }
                if ((kinds & MoveKinds.Columns) != 0)
                {
                    before.Columns = before.Column1 = SchemeMark.Kept;
                    if (changing) after.Columns = after.Column1 = SchemeMark.New;
                }
                if ((kinds & MoveKinds.Other) != 0)
                {
                    before.Other = SchemeMark.Kept;
                    if (changing) after.Other = SchemeMark.New;
                }
            }
            // Category mode never shows the selection frame, because the move applies to the whole
            // model rather than to a pick.
            return new MoveLook
            {
                Before = before,
                After = after,
                SelectionShown = false,
                Selection = SchemeMark.Removed
            };
        }
    }
}
