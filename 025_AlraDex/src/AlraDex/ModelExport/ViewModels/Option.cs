/*
 * Pairs a value with its display text, and ToString returns that text for anything that displays
 * the option.
 */
namespace AlraDex.ModelExport.ViewModels {
  public class Option<T> {
    public T Value {
      get;
      set;
    }

    public string Display {
      get;
      set;
    }

    public Option(T value, string display) {
      Value = value;
      Display = display;
    }

    public override string ToString() {
      return Display;
    }
  }
}
