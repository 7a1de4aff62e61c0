using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Icons
{
	public static class WpfHelpers
	{
		/// <summary>
		/// The item whose list row contains the given element, or null when the element lies in no row.
		/// </summary>
		public static object FindItem(ItemsControl control, DependencyObject source)
		{
			if (control == null) return null;

			// The walk stops at the control itself, so a click on the list's own chrome yields
			// null instead of a row outside it.
			for (var node = source; node != null && !ReferenceEquals(node, control); node = ParentOf(node))
				if (node is ListBoxItem row)
				{
					var item = control.ItemContainerGenerator.ItemFromContainer(row);
					// A row that is not mapped to an item returns UnsetValue, which is reported as
					// null.
					return ReferenceEquals(item, DependencyProperty.UnsetValue) ? null : item;
				}
			return null;
		}

		/// <summary>
		/// The parent of an element: the visual parent for visuals, falling back to the logical one.
		/// </summary>
		private static DependencyObject ParentOf(DependencyObject node)
		{
			// Content elements such as Run are not visuals, so they go to the logical parent.
			// Visuals fall back to it too when they have no visual parent.
			return node is Visual || node is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
		}

		/// <summary>Writes a box's pending edit into its source now.</summary>
		public static void CommitText(TextBox box)
		{
			// Does nothing when the box is null or its Text has no binding.
			var expr = box?.GetBindingExpression(TextBox.TextProperty);
			if (expr == null) return;
			expr.UpdateSource();
		}
	}
}
