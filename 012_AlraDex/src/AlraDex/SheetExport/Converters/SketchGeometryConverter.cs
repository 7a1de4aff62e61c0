/*
 * Builds a SketchSettings object from positional multi-binding values and returns whatever
 * SheetLayout.Calculate produces from it. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Export.Core;
using AlraDex.SheetExport.Models;

namespace AlraDex.SheetExport.Converters
{
	public class SketchGeometryConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			double sheetW = At(values, 0, 0.0);
			double sheetH = At(values, 1, 0.0);
			// A missing or non-double value at index 7 falls back to -1, so NoStamp is set only
			// when that slot holds exactly 0.0.
			double stampValue = At(values, 7, -1.0);
			return SheetLayout.Calculate(new SketchSettings
			{
				SheetW = sheetW,
				SheetH = sheetH,
				Fit = At(values, 2, FitMode.FitToPage),
				Zoom = At(values, 3, 100),
				Placement = At(values, 4, Placement.Center),
				Printer = At(values, 5, fallback: false),
				PaperName = ((values != null && values.Length > 6) ? (values[6] as string) : null),
				NoStamp = (stampValue == 0.0),
				Combined = At(values, 8, fallback: false)
			});
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Returns the slot only when it exists and already has type T. No conversion is attempted,
		/// so a boxed int where T is double yields the fallback.
		/// </summary>
		private static T At<T>(object[] values, int index, T fallback)
		{
			if (values != null && values.Length > index && values[index] is T result)
			{
				return result;
			}
			return fallback;
		}
	}
}
