using System.ComponentModel;
using Autodesk.Revit.DB;
using Localization;

namespace ViewFilters
{
  /// <summary>
  /// One row of the left list - a parameter filter defined in the document.
  /// </summary>
  public class FilterRow : INotifyPropertyChanged
  {
    string _name;
    int _views;
    ElementCategory _shape;
    string _categories;

    /// <summary>The element id - the key in reports and undo.</summary>
    public ElementId Id { get; set; }

    /// <summary>The filter name, editable.</summary>
    public string Name
    {
      get { return _name; }
      set
      {
        // Setting the same name again raises no change event, so bindings are not refreshed for
        // nothing.
        if (_name != value)
        {
          _name = value;
          NotifyPropertyChanged(Labels.aW());
        }
      }
    }

    /// <summary>Nr of views the filter is added to right now.</summary>
    public int Views
    {
      get { return _views; }
      set
      {
        if (_views != value)
        {
          _views = value;
          NotifyPropertyChanged(Labels.aw());
          // ViewsText is computed from the count, so it is announced along with Views or the
          // column would keep the old text.
          NotifyPropertyChanged(Labels.aX());
        }
      }
    }

    /// <summary>The count shown in the views column.</summary>
    public string ViewsText
    {
      // Zero views gets a label of its own; otherwise a prefix and the number, e.g. 4 becomes the
      // prefix followed by "4".
      get { return _views == 0 ? Labels.aY() : Labels.ax() + _views.ToString(); }
    }

    /// <summary>
    /// What the filter filters, picked by its first category id.
    /// </summary>
    public ElementCategory Shape
    {
      get { return _shape; }
      set
      {
        if (_shape != value)
        {
          _shape = value;
          NotifyPropertyChanged(Labels.ay());
        }
      }
    }

    /// <summary>
    /// The names of the categories the filter covers - the first three and a
    /// count of the rest.
    /// </summary>
    public string Categories
    {
      get { return _categories; }
      set
      {
        if (_categories != value)
        {
          _categories = value;
          NotifyPropertyChanged(Labels.aZ());
        }
      }
    }

    /// <summary>
    /// Takes over the state another copy of the same filter has. Returns true
    /// when anything actually changed.
    /// </summary>
    public bool CopyFrom(FilterRow item)
    {
      if (item == null)
        return false;

      // Compared before the setters run, since after them every field would equal the source and
      // nothing would count as changed.
      var changed = _name != item.Name || _views != item.Views ||
                    _categories != item.Categories || _shape != item.Shape;

      // The setters raise change events only for the fields that differ.
      Name = item.Name;
      Views = item.Views;
      Categories = item.Categories;
      Shape = item.Shape;
      return changed;
    }

    public override string ToString()
    {
      return Name;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    void NotifyPropertyChanged(string propertyName)
    {
      // Copied to a local so a handler removed on another thread between the check and the call
      // cannot leave a null to invoke.
      var handler = PropertyChanged;
      if (handler != null)
        handler(this, new PropertyChangedEventArgs(propertyName));
    }
  }
}
