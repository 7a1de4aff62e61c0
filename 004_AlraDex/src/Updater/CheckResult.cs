/*
 * A mutable update-check result: the outcome, text, version, notes and link, and per-release
 * changes. All strings start empty and the list starts empty, never null.
 */
using System.Collections.Generic;

namespace AlraDex.Updater
{
	internal sealed class CheckResult
	{
		public CheckOutcome Outcome;

		public string Text = string.Empty;

		public string Version = string.Empty;

		public string Notes = string.Empty;

		public string NotesUrl = string.Empty;

		public List<ReleaseChanges> Changes = new List<ReleaseChanges>();
	}
}
