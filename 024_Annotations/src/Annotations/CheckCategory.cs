/*
 * A fixed table of the four check kinds, each paired with the button text, title, tooltip, long
 * description and empty-result text taken from StringTable. FindForKind scans the table in order
 * and returns the first entry whose Kind matches.
 */
using Autodesk.Revit.DB;
using Localization;

namespace Annotations
{
	/// <summary>
	/// One kind of issue the tool can find, with everything the UI shows for it.
	/// </summary>
	public class CheckCategory
	{
		public MarkStyle Kind;
		public string ButtonText;
		public string Title;
		public string ToolTip;
		public string LongDescription;
		public string EmptyText;

		/// <summary>
		/// As a static initializer this runs once, on first use of the class, so the StringTable
		/// texts are read only at that moment.
		/// </summary>
		public static readonly CheckCategory[] All = new CheckCategory[]
		{
			new CheckCategory
			{
				Kind = MarkStyle.Warnings,
				ButtonText = StringTable.GetString148(),
				Title = StringTable.GetString149(),
				ToolTip = StringTable.GetString150(),
				LongDescription = StringTable.GetString151(),
				EmptyText = StringTable.GetString152()
			},
			new CheckCategory
			{
				Kind = MarkStyle.Duplicates,
				ButtonText = StringTable.GetString153(),
				Title = StringTable.GetString154(),
				ToolTip = StringTable.GetString155(),
				LongDescription = StringTable.GetString156(),
				EmptyText = StringTable.GetString157()
			},
			new CheckCategory
			{
				Kind = MarkStyle.Mirrored,
				ButtonText = StringTable.GetString158(),
				Title = StringTable.GetString159(),
				ToolTip = StringTable.GetString160(),
				LongDescription = StringTable.GetString161(),
				EmptyText = StringTable.GetString162()
			},
			new CheckCategory
			{
				Kind = MarkStyle.NoMark,
				ButtonText = StringTable.GetString163(),
				Title = StringTable.GetString164(),
				ToolTip = StringTable.GetString165(),
				LongDescription = StringTable.GetString166(),
				EmptyText = StringTable.GetString167()
			}
		};

		public static CheckCategory FindForKind(MarkStyle kind)
		{
			foreach (CheckCategory profile in All)
			{
				if (profile.Kind == kind)
				{
					return profile;
				}
			}
			// An unmatched kind falls back to the first entry, the Warnings one, so callers never
			// get null.
			return All[0];
		}
	}
}
