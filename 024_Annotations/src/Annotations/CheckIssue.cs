using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Annotations
{
	/// <summary>
	/// One line of the report: one warning, one duplicate pair, one element without a mark.
	/// </summary>
	public class CheckIssue
	{
		public const int NamedLimit = 8;

		public string Title;
		public string Detail;
		public string Group;
		public string Category;
		public int RemovableCount;
		public AnnotationShapes Shape;
		public string Key;
		public bool Joined;
		/// <summary>
		/// Both lists start empty and are never null, so readers can loop over them without a null
		/// check.
		/// </summary>
		public List<ElementId> Ids = new List<ElementId>();
		public List<string> Names = new List<string>();
	}

	/// <summary>Result of one scan: its issues plus what it had to skip.</summary>
	public class CheckResult
	{
		public MarkStyle Kind;
		public int ElementCount;
		public int Scanned;
		/// <summary>
		/// Starts empty; a scan with nothing skipped leaves ClosedWorksets empty too.
		/// </summary>
		public List<CheckIssue> Issues = new List<CheckIssue>();
		public List<string> ClosedWorksets = new List<string>();
	}
}
