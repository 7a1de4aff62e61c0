/*
 * Base for the rows of a grouped editor list: each item has an indent depth and reports whether it
 * is a group heading.
 */
namespace AlraDex.Apartments.ViewModels
{
    public abstract class EditorItem : RowBase
    {
        private int _depth;

        public virtual bool IsGroup => false;

        public int Depth
        {
            get => _depth;
            set
            {
                if (_depth == value) return;
                _depth = value;
                Notify(LocalizedText.Messages.ua());
            }
        }
    }
}
