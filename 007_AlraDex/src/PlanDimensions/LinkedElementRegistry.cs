/*
 * Keeps an ordered list of (link, element) id pairs with no repeats, plus one display name per
 * link, and formats counts and name lists from it. Entries are admitted through TryAdd, and Load
 * also goes through it, so both ids must be positive and each pair is stored once. A later
 * non-blank name for a link replaces the earlier one. Removing entries leaves their names in
 * place, so GetName still resolves removed links.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PlanDimensions
{
	public sealed class LinkedElementRegistry
	{
		public struct ElementKey : IEquatable<ElementKey>
		{
			public long Link { get; }

			public long Element { get; }

			public ElementKey(long link, long element)
			{
				Link = link;
				Element = element;
			}

			public bool Equals(ElementKey other)
			{
				if (Link == other.Link)
				{
					return Element == other.Element;
				}
				return false;
			}

			public override bool Equals(object obj)
			{
				if (obj is ElementKey key)
				{
					return Equals(key);
				}
				return false;
			}

			public override int GetHashCode()
			{
				// Multiplying Link by 397 before hashing mixes the two ids. Equal keys always give
				// equal hashes.
				return (Link * 397).GetHashCode() ^ Element.GetHashCode();
			}
		}

		private readonly List<ElementKey> _items = new List<ElementKey>();

		private readonly Dictionary<long, string> _names = new Dictionary<long, string>();

		public int Count
		{
			get
			{
				return _items.Count;
			}
		}

		public IReadOnlyList<ElementKey> Items
		{
			get
			{
				return _items;
			}
		}

		/// <summary>
		/// A missing or blank name falls back to the MessageText.cN text.
		/// </summary>
		public string GetName(long link)
		{
			string value;
			if (!_names.TryGetValue(link, out value) || string.IsNullOrWhiteSpace(value))
			{
				return MessageText.cN();
			}
			return value;
		}

		public bool TryAdd(long link, long element, string name)
		{
			if (link <= 0 || element <= 0)
			{
				return false;
			}
			ElementKey item = new ElementKey(link, element);
			// A repeated pair is rejected before its name is looked at, so a repeat never changes
			// the stored name. List.Contains scans linearly, so adding n items costs O(n²).
			if (_items.Contains(item))
			{
				return false;
			}
			_items.Add(item);
			if (!string.IsNullOrWhiteSpace(name))
			{
				_names[link] = name;
			}
			return true;
		}

		/// <summary>
		/// Replaces all contents. Entries that TryAdd rejects are skipped without notice.
		/// </summary>
		public void Load(IEnumerable<KeyValuePair<ElementKey, string>> entries)
		{
			_items.Clear();
			_names.Clear();
			foreach (KeyValuePair<ElementKey, string> item in entries ?? Enumerable.Empty<KeyValuePair<ElementKey, string>>())
			{
				TryAdd(item.Key.Link, item.Key.Element, item.Value);
			}
		}

		public void Clear()
		{
			_items.Clear();
			_names.Clear();
		}

		/// <summary>
		/// Returns how many entries were removed; the names of those links stay.
		/// </summary>
		public int RemoveByLink(IEnumerable<long> links)
		{
			HashSet<long> gone = new HashSet<long>(links ?? Enumerable.Empty<long>());
			if (gone.Count == 0)
			{
				return 0;
			}
			return _items.RemoveAll((ElementKey i) => gone.Contains(i.Link));
		}

		public int RemoveItems(IEnumerable<ElementKey> keys)
		{
			HashSet<ElementKey> items = new HashSet<ElementKey>(keys ?? Enumerable.Empty<ElementKey>());
			if (items.Count == 0)
			{
				return 0;
			}
			return _items.RemoveAll(items.Contains);
		}

		/// <summary>
		/// Null keys means every registered item. Each key gives one name, so a link's name repeats
		/// once per element.
		/// </summary>
		public IEnumerable<string> GetNames(IEnumerable<ElementKey> keys)
		{
			return (keys ?? _items).Select((ElementKey i) => GetName(i.Link));
		}

		/// <summary>
		/// Returns null for zero or a negative count.
		/// </summary>
		public static string FormatCountText(int count)
		{
			if (count > 0)
			{
				return MessageText.cu() + count.ToString(CultureInfo.CurrentCulture) + MessageText.ai();
			}
			return null;
		}

		public string FormatList(IList<ElementKey> keys)
		{
			if (keys == null || keys.Count == 0)
			{
				return null;
			}
			return MessageText.cV() + TextJoiner.A(GetNames(keys), 3, null) + MessageText.cv();
		}

		/// <summary>
		/// Gives one of three texts. With nothing added and nothing registered, it shows the
		/// subject, with detail when given. With nothing registered, it shows the label and the
		/// total. Otherwise it shows the label, the total, a text chosen by whether anything was
		/// added, and the names of all registered links. The total is addedCount plus Count, for
		/// example 2 + 3 = 5.
		/// </summary>
		public string FormatSummary(string label, int addedCount, string subject, string detail)
		{
			int count = _items.Count;
			if (addedCount == 0 && count == 0)
			{
				if (detail != null)
				{
					return MessageText.cW() + subject + MessageText.cw() + detail + MessageText.cX();
				}
				return MessageText.cW() + subject + MessageText.cX();
			}
			string text = (addedCount + count).ToString(CultureInfo.CurrentCulture);
			if (count == 0)
			{
				return MessageText.cx() + label + MessageText.cY() + text + MessageText.ai();
			}
			string arg = TextJoiner.A(GetNames(_items), 3, null);
			return MessageText.cx() + label + MessageText.cY() + text + ((addedCount == 0) ? MessageText.cZ() : MessageText.cy()) + arg + MessageText.ai();
		}
	}
}
