using Autodesk.Revit.DB;

namespace AlraDex.TableImport.Services
{
    /// <summary>Результат построения таблицы.</summary>
    public sealed class TableBuildResult
    {
        /// <summary>
        /// Rows and Columns give the grid that actually fit, which can be smaller than the visible
        /// area.
        /// </summary>
        public View View;

        public int Rows;
        public int Columns;

        /// <summary>Фактический размер таблицы в модели, миллиметры.</summary>
        public double TotalWidthMm;
        public double TotalHeightMm;

        public int MergesMade;
        public int MergesTotal;

        /// <summary>Что вошло не целиком: не уместились строки или колонки, не прижились отдельные ячейки или объединения.</summary>
        public string Warning;
    }
}
