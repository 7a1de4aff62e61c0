/*
 * Holds one numbering target as BuildNumbers reads it. The constructor stores a null old value as
 * empty and clears Real when Integer is set, so the two flags are never both true.
 */
namespace ParamsCore;


// An element the numbering writes to: where it stands, its old value, whether
// it can be written and whether its parameter holds an integer or a real number.
public sealed class ChangeTarget
{
  public ChangeTarget(LocatedPoint point, string oldValue, bool writable, bool integer, bool real = false)
  {
    Point = point;
    OldValue = oldValue ?? string.Empty;
    Writable = writable;
    Integer = integer;
    Real = real && !integer;
  }

  public LocatedPoint Point { get; }
  public string OldValue { get; }
  public bool Writable { get; }
  public bool Integer { get; }
  public bool Real { get; }
}
