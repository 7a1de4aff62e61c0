/*
 * Plain mutable set of sketch inputs that SketchGeometryConverter fills. Zoom defaults to 100 and
 * each other field to its type default.
 */
using AlraDex.SheetExport.Models;

namespace Export.Core
{
	public sealed class SketchSettings
	{
		public double SheetW;

		public double SheetH;

		public FitMode Fit;

		public int Zoom = 100;

		public Placement Placement;

		public bool Printer;

		public string PaperName;

		public bool NoStamp;

		public bool Combined;
	}
}
