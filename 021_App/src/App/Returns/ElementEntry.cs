/*
 * Holds one element number with its raw text; a non-blank File marks it as coming from a link.
 */
namespace App.Returns
{
	public class ElementEntry
	{
		public long Number = 0;

		public bool FromLink => !string.IsNullOrWhiteSpace(File);
		public string File = string.Empty;
		public string Raw = string.Empty;
	}
}
