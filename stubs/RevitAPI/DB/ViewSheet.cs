// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Add(new ViewSheet { Name = ..., SheetNumber = ... })`.
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A sheet; its number is unique in the document, as its name is.</summary>
    public partial class ViewSheet : View
    {
        private string _number = string.Empty;

        public ViewSheet()
        {
            ViewType = ViewType.DrawingSheet;
        }

        /// <summary>The sheet's extent in its own coordinates (feet); set-up gives it to a sheet that has one.</summary>
        public BoundingBoxUV Outline { get; set; }

        public string SheetNumber
        {
            get => _number;
            set
            {
                if (Document != null && Document.Elements.OfType<ViewSheet>().Any(s => s != this && s.SheetNumber == value))
                {
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The sheet number " + value + " is already in use.");
                }

                string old = _number;
                Document?.Undo(() => _number = old);
                _number = value;
            }
        }
    }

    public partial class ViewSchedule : View
    {
        private readonly TableData _table = new TableData();

        public ViewSchedule()
        {
            ViewType = ViewType.Schedule;
        }

        /// <summary>Host-side set-up sets these three and the Definition.</summary>
        public bool IsTitleblockRevisionSchedule { get; set; }

        public bool IsInternalKeynoteSchedule { get; set; }

        public ScheduleDefinition Definition { get; set; } = new ScheduleDefinition();

        public TableData GetTableData() => _table;

        public string GetCellText(SectionType sectionType, int row, int column) =>
            _table.GetSectionData(sectionType).GetCellText(row, column);
    }
}
