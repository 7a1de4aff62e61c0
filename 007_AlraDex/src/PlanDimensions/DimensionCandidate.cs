/*
 * Holds one dimension segment between two references, with its position, value and label. Pair
 * gives the same key whichever order KeyA and KeyB take.
 */
namespace PlanDimensions
{
	public sealed class DimensionCandidate
	{
		public string KeyA { get; set; }

		public string KeyB { get; set; }

		public double At { get; set; }

		public double Value { get; set; } = double.NaN;

		public DimensionLabel Label { get; set; }

		public string Pair
		{
			get
			{
				return GridPairing.MakePairKey(KeyA, KeyB);
			}
		}

		public string Owner { get; set; }

		public int Number { get; set; }
	}
}
