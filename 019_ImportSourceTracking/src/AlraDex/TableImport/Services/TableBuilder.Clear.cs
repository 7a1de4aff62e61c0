using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.Core.Watch;
using AlraDex.Core.Xlsx;

namespace AlraDex.TableImport.Services
{
    public static partial class TableBuilder
    {
        /// <summary>
        /// Deletes what is drawn on the view itself (text notes, detail lines, detail items, filled
        /// regions), so that the table is built anew; what Revit refuses to delete is told in a warning.
        /// </summary>
        private static ClearedCounts ClearOwnedContent(Document doc, View view, List<string> warnings)
        {
            var counts = new ClearedCounts();
            int failed = 0;
            List<Element> owned = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .Where(e => e.OwnerViewId == view.Id).ToList();
            foreach (Element e in owned)
            {
                if (!(e is TextNote || e is DetailCurve || e is FilledRegion || e is FamilyInstance)) continue;
                try { doc.Delete(e.Id); }
                catch { failed++; continue; }
                if (e is TextNote) counts.Notes++;
                else if (e is DetailCurve) counts.Lines++;
                else if (e is FilledRegion) counts.Fills++;
                else counts.DetailItems++;
            }
            if (failed > 0) warnings.Add("с вида не удалено элементов: " + failed);
            return counts;
        }

        /// <summary>Addresses and widths of cell texts.</summary>
        private static class CellText
        {
            private const int ShownAddresses = 10;

            public static string Address(int row, int col)
            {
                return XlsxRange.IndexToCol(col) + row;
            }

            public static string FailedNote(List<string> failed, int total)
            {
                return "не удалось вставить текст ячеек: " + failed.Count + " из " + total + " ("
                    + Glue.Names(failed, ShownAddresses) + ")";
            }

            /// <summary>
            /// A text note's width is on paper: the cell's width in the model divided by the view scale,
            /// kept within the limits of the text type where they are known (0 is unknown).
            /// </summary>
            public static double PaperWidth(double modelWidthFt, int viewScale, double minFt, double maxFt)
            {
                double width = modelWidthFt / Math.Max(1, viewScale);
                if (minFt > 0) width = Math.Max(minFt, width);
                if (maxFt > 0) width = Math.Min(maxFt, width);
                return width;
            }
        }
    }
}
