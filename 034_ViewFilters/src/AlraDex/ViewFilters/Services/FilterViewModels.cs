/*
 * Data types shared by the filter catalog and the views list. FilterRow is a bindable list row
 * that raises PropertyChanged only for real value changes. FilterSnapshot holds one ViewState per
 * qualifying view, keyed by FilterCatalog.Key. ViewRow and FilterOpResult carry the per-view
 * checklist and the outcome of model edits. FilterRow.Update lets the list refresh existing rows
 * in place from freshly built ones.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace AlraDex.ViewFilters.Services
{
    public class FilterRow : INotifyPropertyChanged
    {
        private string _name;
        private int _views;
        private SampleShape _shape;
        private string _categories;
        public ElementId Id { get; set; }
        public string Name
        {
            get { return _name; }
            set { if (_name != value) { _name = value; Notify("Name"); } }
        }
        /// <summary>На скольких подходящих видах стоит фильтр.</summary>
        public int Views
        {
            get { return _views; }
            // ViewsText is derived from the count, so it is notified as well.
            set { if (_views != value) { _views = value; Notify("Views"); Notify("ViewsText"); } }
        }
        public string ViewsText
        {
            // A zero count shows the not-applied text instead of a number.
            get { return _views != 0 ? "видов: " + _views : "не применён"; }
        }
        /// <summary>Набросок, которым показана категория фильтра.</summary>
        public SampleShape Shape
        {
            get { return _shape; }
            set { if (_shape != value) { _shape = value; Notify("Shape"); } }
        }
        public string Categories
        {
            get { return _categories; }
            set { if (_categories != value) { _categories = value; Notify("Categories"); } }
        }
        /// <summary>Переносит новые данные фильтра в строку списка. Возвращает,
        /// изменилось ли что-то.</summary>
        public bool Update(FilterRow fresh)
        {
            if (fresh == null) return false;
            // The comparison is made before assigning, because the setters change the fields it
            // reads; each setter still notifies only for its own change.
            bool changed = _name != fresh.Name || _views != fresh.Views
                || _categories != fresh.Categories || _shape != fresh.Shape;
            Name = fresh.Name;
            Views = fresh.Views;
            Categories = fresh.Categories;
            Shape = fresh.Shape;
            return changed;
        }
        public override string ToString() { return Name; }
        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify(string name)
        {
            // Copied to a local so that a handler removed between the check and the call cannot
            // cause a null call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>Снимок видов: какие фильтры стоят на каком виде и под каким
    /// шаблоном вид.</summary>
    public sealed class FilterSnapshot
    {
        /// <summary>
        /// Keys are FilterCatalog.Key of the view Id. Only views StateOf accepts are stored.
        /// </summary>
        public Dictionary<long, ViewState> Views { get; private set; }
        public FilterSnapshot() { Views = new Dictionary<long, ViewState>(); }
        /// <summary>На скольких подходящих видах стоит фильтр.</summary>
        public int Uses(ElementId filterId)
        {
            // Counts only entries where the filter takes effect, the same rule that ViewsFor and
            // SourceId use.
            long key = FilterCatalog.Key(filterId);
            int count = 0;
            foreach (ViewState state in Views.Values) if (state.Supports && state.Filters.Contains(key)) count++;
            return count;
        }
    }
    public sealed class ViewState
    {
        public ElementId Id;
        public string Name;
        public bool IsTemplate;
        /// <summary>
        /// 0 when the view has no template or is itself a template.
        /// </summary>
        public long TemplateId;
        /// <summary>Фильтр на виде действует: это шаблон, или вид не управляется
        /// своим шаблоном в части фильтров.</summary>
        public bool Supports;
        /// <summary>
        /// Filter ids as FilterCatalog.Key values.
        /// </summary>
        public HashSet<long> Filters = new HashSet<long>();
    }
    public class ViewRow
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public bool IsTemplate { get; set; }
        public bool Applied { get; set; }
        public string Display { get { return IsTemplate ? "[шаблон] " + Name : Name; } }
        public override string ToString() { return Display; }
        public static int Order(ViewRow first, ViewRow second)
        {
            // Шаблоны в начало списка видов, потом в алфавит.
            if (first.IsTemplate != second.IsTemplate) return first.IsTemplate ? -1 : 1;
            // Null names compare as empty strings.
            return System.StringComparer.CurrentCulture.Compare(first.Name ?? string.Empty, second.Name ?? string.Empty);
        }
    }
    public class FilterOpResult
    {
        public List<string> Failures { get; private set; }
        public int Done { get; set; }
        public int Skipped { get; set; }
        /// <summary>
        /// Set only when adding a filter, and tells where the settings were copied from.
        /// </summary>
        public string Note { get; set; }
        public FilterOpResult() { Failures = new List<string>(); }
    }
}
