/*
 * Carries a dimension segment's text overrides. IsEmpty is true only when ValueOverride, Prefix,
 * Suffix, Above and Below are all null or empty.
 */
namespace PlanDimensions
{
	public sealed class DimensionLabel
	{
		public string ValueOverride { get; set; }

		public string Prefix { get; set; }

		public string Suffix { get; set; }

		public string Above { get; set; }

		public string Below { get; set; }

		public bool IsEmpty
		{
			get
			{
				if (string.IsNullOrEmpty(ValueOverride) && string.IsNullOrEmpty(Prefix) && string.IsNullOrEmpty(Suffix) && string.IsNullOrEmpty(Above))
				{
					return string.IsNullOrEmpty(Below);
				}
				return false;
			}
		}
	}
}
