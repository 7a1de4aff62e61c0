// Stand-in for Revit's API: a plain in-memory model, not Revit.
// A schedule made with ViewSchedule.CreateSchedule offers the Comments field of its category; its fields and
// filters are kept as given. A table section keeps its size, widths, heights and styles; rows and columns
// are added and removed at the end. Host-side set-up may give a body cell a style (`SetCellStyle`).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum VerticalAlignmentStyle
    {
        Top,
        Middle,
        Bottom,
    }

    public enum ScheduleFilterType
    {
        Equal,
    }

    public class ScheduleFieldId
    {
        public ScheduleFieldId(int index)
        {
            IntegerValue = index;
        }

        public int IntegerValue { get; }
    }

    public class SchedulableField
    {
        public SchedulableField(ElementId parameterId)
        {
            ParameterId = parameterId;
        }

        public ElementId ParameterId { get; }
    }

    public class ScheduleField
    {
        public ScheduleFieldId FieldId { get; internal set; }

        public ElementId ParameterId { get; internal set; }
    }

    public class ScheduleFilter
    {
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value)
        {
            FieldId = fieldId;
            FilterType = filterType;
            Value = value;
        }

        public ScheduleFieldId FieldId { get; }

        public ScheduleFilterType FilterType { get; }

        public string Value { get; }
    }

    public partial class ScheduleDefinition
    {
        private readonly List<ScheduleField> _fields = new List<ScheduleField>();
        private readonly List<ScheduleFilter> _filters = new List<ScheduleFilter>();

        public ElementId CategoryId { get; internal set; } = ElementId.InvalidElementId;

        public bool ShowHeaders { get; set; } = true;

        public IList<SchedulableField> GetSchedulableFields() =>
            new List<SchedulableField> { new SchedulableField(new ElementId(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)) };

        public ScheduleField AddField(SchedulableField field)
        {
            var added = new ScheduleField { FieldId = new ScheduleFieldId(_fields.Count), ParameterId = field.ParameterId };
            _fields.Add(added);
            return added;
        }

        public IList<ScheduleField> GetFields() => _fields.ToList();

        public void AddFilter(ScheduleFilter filter) => _filters.Add(filter);

        public IList<ScheduleFilter> GetFilters() => _filters.ToList();
    }

    public partial class ViewSchedule
    {
        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            document.CheckModifiable();
            var schedule = document.Add(new ViewSchedule());
            schedule.Definition.CategoryId = categoryId;
            schedule.Name = "Спецификация " + schedule.Id;
            schedule.GetTableData().GetSectionData(SectionType.Header).InsertRow(0);
            schedule.GetTableData().GetSectionData(SectionType.Header).InsertColumn(0);
            schedule.GetTableData().GetSectionData(SectionType.Body).InsertColumn(0);
            return schedule;
        }
    }

    public partial class TableSectionData
    {
        private const double DefaultWidth = 0.25, DefaultHeight = 0.03;
        private readonly Dictionary<int, double> _widths = new Dictionary<int, double>();
        private readonly Dictionary<int, double> _heights = new Dictionary<int, double>();

        public void InsertRow(int index) => NumberOfRows++;

        public void InsertColumn(int index) => NumberOfColumns++;

        public void RemoveRow(int index)
        {
            if (index < 0 || index >= NumberOfRows) throw new Autodesk.Revit.Exceptions.ArgumentException("No such row.");
            NumberOfRows--;
            foreach (var key in _texts.Keys.Where(k => k.Item1 == index).ToList()) _texts.Remove(key);
            _merges.RemoveAll(m => m.Bottom >= NumberOfRows);
        }

        public void RemoveColumn(int index)
        {
            if (index < 0 || index >= NumberOfColumns) throw new Autodesk.Revit.Exceptions.ArgumentException("No such column.");
            NumberOfColumns--;
            foreach (var key in _texts.Keys.Where(k => k.Item2 == index).ToList()) _texts.Remove(key);
            _merges.RemoveAll(m => m.Right >= NumberOfColumns);
        }

        public double GetColumnWidth(int column) => _widths.TryGetValue(column, out double width) ? width : DefaultWidth;

        public void SetColumnWidth(int column, double width) => _widths[column] = width;

        public double GetRowHeight(int row) => _heights.TryGetValue(row, out double height) ? height : DefaultHeight;

        public void SetRowHeight(int row, double height) => _heights[row] = height;

        public bool AllowOverrideCellStyle(int row, int column) => true;
    }

    public class TableCellStyleOverrideOptions
    {
        public bool AllOverrides { get; private set; }

        public void SetAllOverrides(bool value) => AllOverrides = value;
    }

    public partial class TableCellStyle
    {
        public string FontName { get; set; } = "Arial";

        public double TextSize { get; set; }

        public Color TextColor { get; set; } = new Color(0, 0, 0);

        public VerticalAlignmentStyle FontVerticalAlignment { get; set; }

        public ElementId BorderTopLineStyle { get; set; }

        public ElementId BorderBottomLineStyle { get; set; }

        public ElementId BorderLeftLineStyle { get; set; }

        public ElementId BorderRightLineStyle { get; set; }

        public TableCellStyleOverrideOptions Overrides { get; private set; }

        public void SetCellStyleOverrideOptions(TableCellStyleOverrideOptions options) => Overrides = options;
    }
}
