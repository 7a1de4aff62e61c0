using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.BatchRename.Models;
using AlraDex.Core;

namespace AlraDex.BatchRename.Services {

	public class RenameResult {
		public int Renamed;
		public List<string> Failures = new List<string>();
	}

	/// <summary>
	/// Checks new names and writes them into the model.
	/// </summary>
	public static class RenameService {

		const string ForbiddenChars = "\\:{}[]|;<>?`~";

		public static bool HasForbiddenChars(string name) {
			// Null and empty names never count as having forbidden characters; emptiness is
			// reported separately.
			return !string.IsNullOrEmpty(name) && name.IndexOfAny(ForbiddenChars.ToCharArray()) >= 0;
		}

		public static string ForbiddenCharsHint {
			get { return ForbiddenChars; }
		}

		/// <summary>
		/// What is wrong with each proposed name: empty, a forbidden character, two objects
		/// ending up with the same name, or a name already taken by another element in the model.
		/// </summary>
		public static Dictionary<ElementId, NameProblem> FindProblems(IList<KeyValuePair<ElementId, string>> proposals,
			IDictionary<ElementId, string> allCurrent) {
			var problems = new Dictionary<ElementId, NameProblem>();

			// Counts are case-insensitive, so "A" and "a" in the same set count as a duplicate.
			var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			foreach (var p in proposals) {
				// Empty names are left out of the count so several empty rows are reported as
				// Empty, not as duplicates.
				if (string.IsNullOrEmpty(p.Value)) continue;
				int n;
				seen.TryGetValue(p.Value, out n);
				seen[p.Value] = n + 1;
			}

			// Names of elements that are being renamed in the same run don't count as taken:
			// the renaming pass sets temporary unique names first, then the real ones, so swaps go through.
			var renamedIds = new HashSet<ElementId>(proposals.Select(p => p.Key));
			var takenInModel = new HashSet<string>(
				allCurrent.Where(kv => !renamedIds.Contains(kv.Key)).Select(kv => kv.Value),
				StringComparer.OrdinalIgnoreCase);

			foreach (var p in proposals) {
				NameProblem problem;
				// Whitespace-only names are Empty here although the duplicate count above still
				// includes them.
				if (string.IsNullOrWhiteSpace(p.Value)) problem = NameProblem.Empty;
				else if (HasForbiddenChars(p.Value)) problem = NameProblem.BadChars;
				else {
					int count;
					// Checks run in a fixed order and only the first problem found is kept: empty,
					// bad characters, duplicate in set, taken in model.
					if (seen.TryGetValue(p.Value, out count) && count > 1) problem = NameProblem.DuplicateInSet;
					else if (takenInModel.Contains(p.Value)) problem = NameProblem.TakenInModel;
					else problem = NameProblem.None;
				}
				problems[p.Key] = problem;
			}
			return problems;
		}

		public static string Describe(NameProblem problem) {
			switch (problem) {
				case NameProblem.Empty: return "имя пустое";
				case NameProblem.BadChars: return "недопустимые символы " + ForbiddenCharsHint;
				case NameProblem.DuplicateInSet: return "такое же имя получает другой объект";
				case NameProblem.TakenInModel: return "имя уже занято в модели";
				default: return null;
			}
		}

		public static RenameResult Apply(Document doc, RenameTarget target,
			IList<KeyValuePair<ElementId, string>> proposals) {

			var result = new RenameResult();
			if (proposals == null || proposals.Count == 0) return result;

			var currentNames = new Dictionary<ElementId, string>();
			foreach (var p in proposals) {
				var e = doc.GetElement(p.Key);
				if (e != null) currentNames[p.Key] = target.GetName(e);
			}
			// Case-insensitive so a rename onto another selected element's name differing only in
			// case still counts as a swap.
			var currentSet = new HashSet<string>(currentNames.Values, StringComparer.OrdinalIgnoreCase);

			// A change of case alone on the same element is not a swap, so no temporary pass is
			// run for it.
			var swaps = proposals.Any(p => {
				string cur;
				return currentNames.TryGetValue(p.Key, out cur) &&
					!string.Equals(cur, p.Value, StringComparison.OrdinalIgnoreCase) &&
					currentSet.Contains(p.Value);
			});
			using (var tx = ApiContext.Begin(doc, "AlraDex: переименование")) {
				string error;

				if (swaps) {
					// Temporary names need only differ from every proposed name for the length of
					// the transaction; a running index keeps them distinct from each other.
					var stamp = "RX" + DateTime.Now.Ticks.ToString().Substring(10);
					var i = 0;
					foreach (var p in proposals) {
						var e = doc.GetElement(p.Key);
						if (e == null) continue;
						// A failed temporary rename is ignored; the real rename below reports any
						// error for that element.
						try { target.SetName(e, stamp + (i++)); }
						catch { }
					}
				}

				// Each rename is tried on its own, so one rejected name is reported
				// without stopping the others.
				foreach (var p in proposals) {
					var e = doc.GetElement(p.Key);
					if (e == null) continue;
					string was;
					// "?" stands in the failure message for elements that were missing when the
					// current names were read.
					was = currentNames.TryGetValue(p.Key, out was) ? was : "?";
					try {
						target.SetName(e, p.Value);
						result.Renamed++;
					}
					catch (Exception ex) {
						result.Failures.Add("«" + was + "» → «" + p.Value + "»: " + RevitErrors.Explain(ex));
						// After the temporary pass the element would be left with a temporary
						// name, so its old name is put back.
						if (swaps) try { target.SetName(e, was); } catch { }
					}
				}

				if (!ApiContext.Commit(tx, out error)) {
					// A rolled-back transaction leaves nothing renamed, so the count is reset
					// while per-item failures are kept.
					result.Renamed = 0;
					result.Failures.Add(ApiContext.RolledBack("Revit отменил переименование, модель не изменена.", error));
				}
			}
			return result;
		}
	}
}
