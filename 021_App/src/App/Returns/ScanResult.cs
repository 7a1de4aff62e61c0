/*
 * Gathers element entries together with a list of strings kept as unreadable.
 */
using System.Collections.Generic;

namespace App.Returns
{
	public class ScanResult
	{
		public List<ElementEntry> Entries = [];
		public List<string> Unreadable = [];
	}
}
