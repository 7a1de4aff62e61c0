/*
 * Formats a one-name or count summary in two prefix variants; null or empty lists yield null, so
 * callers can omit the line.
 */
using System.Collections.Generic;
using System.Globalization;

namespace CadLinks;

public static class LinkSummary
{
	public static string FormatCountSummary(IList<string> names)
	{
		if (names != null && names.Count != 0)
		{
			if (names.Count == 1)
			{
				return StringTables.StringTable.StringEntry104() + names[0] + StringTables.StringTable.StringEntry105();
			}
			// The count uses the current culture, unlike the invariant id text in
			// CadLinkCollector.
			return StringTables.StringTable.StringEntry103() + names.Count.ToString(CultureInfo.CurrentCulture);
		}
		return null;
	}

	public static string FormatCountSummaryAlt(IList<string> names)
	{
		if (names != null && names.Count != 0)
		{
			if (names.Count == 1)
			{
				return StringTables.StringTable.StringEntry107() + names[0] + StringTables.StringTable.StringEntry105();
			}
			return StringTables.StringTable.StringEntry106() + names.Count.ToString(CultureInfo.CurrentCulture);
		}
		return null;
	}
}
