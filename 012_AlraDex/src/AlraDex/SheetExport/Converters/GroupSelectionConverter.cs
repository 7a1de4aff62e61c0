/*
 * Reduces a bound collection of sheet items to one three-state value: false when nothing is
 * selected or there are no items, true when all are selected, and null for a partial selection
 * such as 2 of 5.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Export.Core;

namespace AlraDex.SheetExport.Converters
{
	public class GroupSelectionConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			object obj = ((values != null && values.Length != 0) ? values[0] : null);
			if (!(obj is IEnumerable enumerable))
			{
				return false;
			}
			// Elements that are not SheetItem are dropped here, so a mixed collection is judged by
			// its sheet items alone.
			List<SheetItem> list = enumerable.OfType<SheetItem>().ToList();
			if (list.Count == 0)
			{
				return false;
			}
			int selectedCount = list.Count((SheetItem item) => item.IsSelected);
			if (selectedCount == 0)
			{
				return false;
			}
			if (selectedCount == list.Count)
			{
				return true;
			}
			return null;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
