/*
 * Builds the user-facing texts for link placement results, link status, ids, name lists and delete
 * summaries from string table entries. Each method normalizes null input to empty before
 * comparing, and falls back to a generic text, an empty string or null for unknown input, as
 * described below.
 */
using System.Collections.Generic;
using System.Linq;

namespace CadLinks;

public static class LinkMessages
{
	/// <summary>
	/// Caps how many names FormatNameList passes on for display.
	/// </summary>
	public const int NamesShown = 10;

	/// <summary>
	/// Same value as the literal 25 that caps busy names in BuildDetailText.
	/// </summary>
	public const int LinesShown = 25;

	public const string Unplaced = "Не размещена";

	public const string NothingToShow = "Связь не размещена ни на одном виде: показать нечего. Её можно перезагрузить или удалить.";

	public static string FormatPlacementMessage(string value)
	{
		string text = value ?? string.Empty;
		// These three inputs produce null, meaning no message to show.
		if (text == StringTables.StringTable.StringEntry57() || text == StringTables.StringTable.StringEntry59() || text == StringTables.StringTable.StringEntry61())
		{
			return null;
		}
		if (text == StringTables.StringTable.StringEntry60())
		{
			return StringTables.StringTable.StringEntry69();
		}
		if (text == StringTables.StringTable.StringEntry62())
		{
			return StringTables.StringTable.StringEntry70();
		}
		if (text == StringTables.StringTable.StringEntry64())
		{
			return StringTables.StringTable.StringEntry71();
		}
		if (text == StringTables.StringTable.StringEntry65())
		{
			return StringTables.StringTable.StringEntry72();
		}
		// Four distinct inputs share one message.
		if (text == StringTables.StringTable.StringEntry58() || text == StringTables.StringTable.StringEntry63() || text == StringTables.StringTable.StringEntry66() || text == StringTables.StringTable.StringEntry67())
		{
			return StringTables.StringTable.StringEntry73();
		}
		if (text == StringTables.StringTable.StringEntry68())
		{
			return StringTables.StringTable.StringEntry74();
		}
		// Unrecognised inputs are wrapped between entries 75 and 77, with entry 76 standing in for
		// an empty input.
		return StringTables.StringTable.StringEntry75() + ((text.Length == 0) ? StringTables.StringTable.StringEntry76() : text) + StringTables.StringTable.StringEntry77();
	}

	public static string GetStatusLabel(string status)
	{
		string text = status ?? string.Empty;
		// Entries 78 and 79 map to the same label; anything unrecognised yields an empty string
		// rather than null.
		return (text == StringTables.StringTable.StringEntry78() || text == StringTables.StringTable.StringEntry79()) ? StringTables.StringTable.StringEntry83() : ((text == StringTables.StringTable.StringEntry80()) ? StringTables.StringTable.StringEntry84() : ((text == StringTables.StringTable.StringEntry81()) ? StringTables.StringTable.StringEntry85() : ((!(text == StringTables.StringTable.StringEntry82())) ? string.Empty : StringTables.StringTable.StringEntry86())));
	}

	public static string FormatIdWithSuffix(int id, int suffix)
	{
		// Example: id 42 with suffix 2 gives entry 87, "42", entry 89, "2"; id 0 uses entry 88
		// alone, and suffix 0 or less adds nothing.
		string text = ((id == 0) ? StringTables.StringTable.StringEntry88() : (StringTables.StringTable.StringEntry87() + id));
		if (suffix > 0)
		{
			text += StringTables.StringTable.StringEntry89() + suffix;
		}
		return text;
	}

	public static string Quote(string text)
	{
		return StringTables.StringTable.StringEntry90() + text + StringTables.StringTable.StringEntry55();
	}

	public static string Combine(string first, string second)
	{
		return first + StringTables.StringTable.StringEntry91() + second;
	}

	public static string FormatNameList(IList<string> names)
	{
		names = names ?? new List<string>();
		// A null list becomes empty and takes the multi-name branch with count 0; only exactly one
		// name uses the single-name wrapping.
		return (names.Count == 1) ? (StringTables.StringTable.StringEntry92() + names[0] + StringTables.StringTable.StringEntry93()) : (StringTables.StringTable.StringEntry41() + names.Count + StringTables.StringTable.StringEntry94() + global::a.TextFormatter.A(names, NamesShown, null) + StringTables.StringTable.StringEntry95());
	}

	public static string FormatCount(int count, bool useSingular)
	{
		// The singular text is used only when requested and the count is exactly 1.
		return (!useSingular || count != 1) ? (StringTables.StringTable.StringEntry96() + count) : StringTables.StringTable.StringEntry97();
	}

	public static string BuildDetailText(int deleted, IList<string> busy)
	{
		busy = busy ?? new List<string>();
		List<string> list = new List<string>
		{
			(deleted == 0) ? StringTables.StringTable.StringEntry98() : (StringTables.StringTable.StringEntry96() + deleted + StringTables.StringTable.StringEntry55())
		};
		if (busy.Count > 0)
		{
			list.Add(string.Empty);
			list.Add(StringTables.StringTable.StringEntry99() + busy.Count + StringTables.StringTable.StringEntry55());
			// Example: 30 busy names list the first 25, then one overflow line carrying 5.
			foreach (string item in busy.Take(25))
			{
				list.Add(StringTables.StringTable.StringEntry100() + item);
			}
			if (busy.Count > 25)
			{
				list.Add(StringTables.StringTable.StringEntry101() + (busy.Count - 25));
			}
		}
		// Lines are joined with entry 102, and the blank entry added for busy names separates the
		// two sections.
		return string.Join(StringTables.StringTable.StringEntry102(), list);
	}
}
