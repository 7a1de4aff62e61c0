using System.Collections.Generic;
using AlraDex.Core.Watch;

namespace AlraDex.BatchRename.ViewModels {
	/// <summary>Short notes about elements that left or came back to the model.</summary>
	public static class ReturnNotes {
		/// <summary>
		/// A line listing the elements deleted in the model: "Удалено в модели: ...".
		/// </summary>
		public static string Deleted(IList<string> names) {
			// The lead text stays as written; it is shown to the user as is.
			return Named("Удалено в модели: ", names);
		}

		/// <summary>"Снова в модели: ..." - elements that are back in the model.</summary>
		public static string Returned(IList<string> names) {
			return Named("Снова в модели: ", names);
		}

		/// <summary>
		/// The lead text followed by up to three of the names; null when there are none.
		/// </summary>
		static string Named(string lead, IList<string> names) {
			// Null rather than an empty string lets callers skip the line altogether.
			if (names == null || names.Count == 0) return null;
			return lead + Glue.Names(names, 3);
		}
	}
}
