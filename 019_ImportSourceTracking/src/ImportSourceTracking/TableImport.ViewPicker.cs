/*
 * Key for a link made of a name and a missing flag. Names compare ordinally and case-sensitively,
 * and the hash combines both parts, so the key works in dictionaries; Tip has text only when the
 * link is missing.
 */
using App.Strings;

namespace ImportSourceTracking {
	public sealed class MissingLinkKey : System.IEquatable< MissingLinkKey > {
		public MissingLinkKey( string name, bool isMissing ) {
			Name      = name;
			IsMissing = isMissing;
		}
		public string Name       { get; }
		public bool   IsMissing { get; }

		public string Tip => IsMissing ? StringTable.LoadString264() : null;

		public bool Equals(MissingLinkKey other)
			=> other != null && other.IsMissing == IsMissing && string.Equals(other.Name, Name, System.StringComparison.Ordinal);
		public override bool Equals(object obj) => Equals(obj as MissingLinkKey);
		public override int  GetHashCode()      => (Name ?? string.Empty).GetHashCode() ^ (IsMissing ? 1 : 0);
	}
}
