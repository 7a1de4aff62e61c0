/*
 * A preview line that tells bound views about changes. Each setter returns early when the value is
 * the same and otherwise raises PropertyChanged for several names, so the values shown from it
 * refresh together. CopyFrom refreshes an existing line from a freshly built one.
 */
namespace ParamsCore;

using System;
using System.ComponentModel;
using Autodesk.Revit.DB;
using Strings;

// One line of the preview: the element, its old and new value and why it is
// skipped, if it is.
public class ChangeRow : INotifyPropertyChanged
{
  private string _element;
  private string _oldValue;
  private string _newValue;
  private string _param;
  private string _skip;

  /// <summary>
  /// Id is neither copied by CopyFrom nor announced by any event.
  /// </summary>
  public ElementId Id { get; set; }

  public string Element
  {
    get { return _element; }
    set { if (_element == value) return; _element = value; Notify(StringPool.GetString202()); }
  }

  public string OldValue
  {
    get { return _oldValue; }
    set { if (_oldValue == value) return; _oldValue = value; Notify(StringPool.GetString203()); Notify(StringPool.GetString204()); Notify(StringPool.GetString205()); Notify(StringPool.GetString206()); }
  }

  public string NewValue
  {
    get { return _newValue; }
    set { if (_newValue == value) return; _newValue = value; Notify(StringPool.GetString207()); Notify(StringPool.GetString208()); Notify(StringPool.GetString206()); }
  }

  /// <summary>
  /// These two setters raise no event, so a bound view does not see changes to them.
  /// </summary>
  public bool IntegerTarget { get; set; }
  public bool RealTarget { get; set; }

  public string Param
  {
    get { return _param; }
    set { if (_param == value) return; _param = value; Notify(StringPool.GetString209()); }
  }

  // Why the line is left out, empty when it is applied.
  public string Skip
  {
    get { return _skip; }
    set { if (_skip == value) return; _skip = value; Notify(StringPool.GetString210()); Notify(StringPool.GetString211()); Notify(StringPool.GetString208()); Notify(StringPool.GetString206()); }
  }

  public bool HasSkip { get { return !string.IsNullOrEmpty(Skip); } }

  /// <summary>
  /// Compares ordinally; two nulls are equal, but null and an empty string are not.
  /// </summary>
  public bool Unchanged { get { return !HasSkip && string.Equals(OldValue, NewValue); } }

  /// <summary>
  /// An empty old value shows as fixed placeholder text.
  /// </summary>
  public string OldDisplay { get { return !string.IsNullOrEmpty(OldValue) ? OldValue : StringPool.GetString212(); } }

  /// <summary>
  /// A skipped line shows a prefix and the reason in place of the new value.
  /// </summary>
  public string NewDisplay { get { return ChangeMessages2.ValueOrFallback(Skip, NewValue); } }

  public string OldShown { get { return ChangeMessages2.NonEmptyOrEmpty(OldValue); } }

  /// <summary>
  /// Every setter notifies only on a real change, so copying an identical line raises no events.
  /// </summary>
  public void CopyFrom(ChangeRow value)
  {
    if (value == null) return;
    Element = value.Element;
    OldValue = value.OldValue;
    NewValue = value.NewValue;
    IntegerTarget = value.IntegerTarget;
    RealTarget = value.RealTarget;
    Param = value.Param;
    Skip = value.Skip;
  }

  public event PropertyChangedEventHandler PropertyChanged;
  private void Notify(string name) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
}
