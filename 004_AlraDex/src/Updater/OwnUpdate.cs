/*
 * Wraps SelfUpdateNotice.ReadAndClear and returns null when it yields no target version; otherwise
 * it returns To and From, with a null From turned into an empty string.
 */
namespace AlraDex.Updater
{
	internal sealed class OwnUpdate
	{
		public static OwnUpdate ReadAndClear()
		{
			string from;
			string to = SelfUpdateNotice.ReadAndClear(out from);
			if (to != null)
			{
				return new OwnUpdate
				{
					To = to,
					From = (from ?? string.Empty)
				};
			}
			return null;
		}

		public string To = string.Empty;

		public string From = string.Empty;
	}
}
