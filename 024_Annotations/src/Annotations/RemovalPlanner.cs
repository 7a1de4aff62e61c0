using System;
using System.Collections.Generic;
using System.Linq;
using AnnotationShapes = AlraDex.ModelCheck.Models.DuplicateShape;

namespace Annotations
{
	/// <summary>One copy the planner chooses between.</summary>
	public sealed class ElementCandidate
	{
		public long Id;
		public string Key;
		public string Signature;
		public int Dependents;
		public int Holds;
		public bool Pinned;
		public bool InGroup;

		/// <summary>Why the copy cannot be deleted; null while it is free to delete.</summary>
		public string Blocker;
	}

	/// <summary>
	/// What the duplicates fix does: which copy stays, which go, and which are left alone.
	/// </summary>
	public sealed class RemovalPlan
	{
		public long Keep = -1;
		public List<long> Delete = new List<long>();

		/// <summary>Why elements that qualify were left alone, one reason per element.</summary>
		public List<KeyValuePair<long, string>> Spared = new List<KeyValuePair<long, string>>();

		/// <summary>Members that belong to another key and are left out of the plan.</summary>
		public List<long> Moved = new List<long>();

		/// <summary>Why the copies need a decision by hand; null when the plan can run.</summary>
		public string ManualReason;
	}

	/// <summary>
	/// Picks which of the copies sharing one key stays and which are removed.
	/// </summary>
	public static class RemovalPlanner
	{
		/// <summary>
		/// Plans store these exact strings as reasons. DescribeRemoval tells spared entries apart
		/// by equality with HoldsOthers.
		/// </summary>
		public const string ByBox = "сравнение по габариту, контуры могут различаться";
		public const string Different = "копии различаются поворотом, формой или основой";
		public const string HoldsOthers = "на нём стоят другие элементы";
		public const string InGroup = "копии входят в группы Revit";
		public const string MemberOfGroup = "входит в группу Revit";

		/// <summary>
		/// Members of another key are not planned for; they are listed in <see cref="RemovalPlan.Moved"/>.
		/// </summary>
		public static RemovalPlan BuildPlan(AnnotationShapes shape, string key, IList<ElementCandidate> members)
		{
			RemovalPlan plan = new RemovalPlan();
			// A null list gives an empty plan: Keep stays -1 and nothing is deleted.
			if (members == null)
			{
				return plan;
			}

			List<ElementCandidate> own = new List<ElementCandidate>();
			foreach (ElementCandidate member in members)
			{
				if (member == null)
				{
					continue;
				}
				// A null key matches no member, so every member goes to Moved.
				if (key != null && member.Key == key)
				{
					own.Add(member);
				}
				else
				{
					plan.Moved.Add(member.Id);
				}
			}
			// With fewer than two copies of this key there is nothing to remove, and Keep stays
			// -1.
			if (own.Count < 2)
			{
				return plan;
			}

			// The kept copy: one in a group first, then the one holding most, then most dependents, then pinned, then list order.
			List<ElementCandidate> order = own.Select((member, index) => new { member, index })
				.OrderByDescending(item => item.member.InGroup)
				.ThenByDescending(item => item.member.Holds)
				.ThenByDescending(item => item.member.Dependents)
				.ThenByDescending(item => item.member.Pinned)
				.ThenBy(item => item.index)
				.Select(item => item.member)
				.ToList();
			// Keep is set before the manual checks, so a plan that needs a decision by hand still
			// names the copy that would stay.
			plan.Keep = order[0].Id;

			// A Box match compares only overall size, so it always needs a decision by hand,
			// whatever the blockers are.
			if (shape == AnnotationShapes.Box)
			{
				plan.ManualReason = ByBox;
			}
			else
			{
				// The first non-empty Blocker in list order becomes the reason, even when later
				// copies have different blockers.
				string reason = own.Select(member => member.Blocker).FirstOrDefault(blocker => !string.IsNullOrEmpty(blocker));
				if (reason != null)
				{
					plan.ManualReason = reason;
				}
				else if (own.All(member => member.InGroup))
				{
					// This applies only when every copy is in a group. If only some are, the group
					// members are spared one by one below.
					plan.ManualReason = InGroup;
				}
				else if (own.Select(member => member.Signature ?? string.Empty).Distinct(StringComparer.Ordinal).Count() > 1)
				{
					// Null counts as empty and the comparison is ordinal, so a null signature
					// matches an empty one.
					plan.ManualReason = Different;
				}
			}
			if (plan.ManualReason != null)
			{
				return plan;
			}

			// Every copy except the kept one is either deleted or spared with its reason. Example:
			// A in a group, B holding 2, C free: keep A, spare B, delete C.
			foreach (ElementCandidate member in order.Skip(1))
			{
				if (member.InGroup)
				{
					plan.Spared.Add(new KeyValuePair<long, string>(member.Id, MemberOfGroup));
				}
				else if (member.Holds > 0)
				{
					plan.Spared.Add(new KeyValuePair<long, string>(member.Id, HoldsOthers));
				}
				else
				{
					plan.Delete.Add(member.Id);
				}
			}
			return plan;
		}

		/// <summary>How many copies the plan removes.</summary>
		public static int CountRemovals(AnnotationShapes shape, string key, IList<ElementCandidate> members)
		{
			// Builds the whole plan. A plan with a manual reason deletes nothing, so this returns
			// 0 for it.
			return BuildPlan(shape, key, members).Delete.Count;
		}
	}
}
