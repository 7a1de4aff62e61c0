using System;
using System.Collections.Generic;

namespace Annotations
{
	/// <summary>
	/// Decisions about plain numbers, kept out of Revit so they can be tested without a model.
	/// </summary>
	public static class GroupChecks
	{
		/// <summary>
		/// False when either count is not positive, null while the marked count is below the connected count,
		/// true otherwise.
		/// </summary>
		public static bool? CompareCounts(int marked, int connected)
		{
			// This is checked before the comparison, so 0 marked of 0 connected gives false, not
			// true.
			if (connected <= 0 || marked <= 0)
			{
				return false;
			}
			if (marked < connected)
			{
				return null;
			}
			return true;
		}

		/// <summary>
		/// Whether every cluster has a keyed element, all of them under the same key and each a different element.
		/// </summary>
		public static bool AreGroupsConsistent(IList<IList<long>> clusters, IDictionary<long, string> keyById)
		{
			// A single cluster is never consistent; at least two are needed.
			if (clusters == null || clusters.Count < 2 || keyById == null || keyById.Count == 0)
			{
				return false;
			}

			string key = null;
			HashSet<long> members = new HashSet<long>();
			foreach (IList<long> cluster in clusters)
			{
				if (cluster == null)
				{
					return false;
				}

				long elementId = 0;
				string keyed = null;
				// Only the first keyed id in each cluster counts. Example: clusters [1,2] and [3],
				// keyed 1→a, 2→b, 3→a, are consistent.
				foreach (long id in cluster)
				{
					string found;
					if (keyById.TryGetValue(id, out found))
					{
						elementId = id;
						keyed = found;
						break;
					}
				}
				if (keyed == null)
				{
					return false;
				}
				if (key == null)
				{
					key = keyed;
				}
				else if (key != keyed)
				{
					return false;
				}
				// Two clusters whose first keyed element is the same element give false.
				if (!members.Add(elementId))
				{
					return false;
				}
			}
			return true;
		}
	}
}
