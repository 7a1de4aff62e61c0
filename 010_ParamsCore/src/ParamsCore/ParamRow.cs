/*
 * A parameter entry for a selection list; its text comes from Display, which ToString also
 * returns.
 */
namespace ParamsCore;

using System;
using System.ComponentModel;
using System.Windows;
using Autodesk.Revit.DB;
using Strings;

// A parameter in the list: its name, storage, how many elements have it and
// whether it is read only.
public class ParamRow : INotifyPropertyChanged
{
  public string Name;
  public StorageType Storage;
  public int Count;
  public bool ReadOnly;

  public string Display
  {
    // Shows the name, a separator and the count, plus a marker when the parameter is read only.
    get { return Name + StringPool.GetString200() + Count.ToString() + (ReadOnly ? StringPool.GetString201() : string.Empty); }
  }
  public override string ToString() { return Display; }

  // The row updated from a freshly read one; only a changed count raises the event.
  public void CopyFrom(ParamRow value)
  {
    if (value == null) return;
    Storage = value.Storage;
    ReadOnly = value.ReadOnly;
    // Storage and ReadOnly are copied silently, so a row whose only change is ReadOnly raises
    // nothing and bound Display text stays stale until Count differs.
    if (Count == value.Count) return;
    Count = value.Count;
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringPool.GetString11()));
  }

  public event PropertyChangedEventHandler PropertyChanged;
}
