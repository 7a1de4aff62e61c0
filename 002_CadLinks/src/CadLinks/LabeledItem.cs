/*
 * Pairs a value with its display text; ToString returns that text for list controls.
 */
namespace CadLinks;

public class LabeledItem<T>
{
	public T Value { get; set; }

	public string Display { get; set; }

	public LabeledItem(T value, string display)
	{
		Value = value;
		Display = display;
	}

	public override string ToString()
	{
		return Display;
	}
}
