using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;
using BusyChecks;
using Localization;

namespace App.Cells
{
    // The split's driver: each element in a transaction of its own, and its tags placed again on the
    // pieces.
    public static partial class DependencyAnalyzer
    {
        /// <summary>
        /// Splits each element by the story bands of the model's levels. Refused elements and those
        /// another user holds are counted as skipped; an element that fits in one band stays as it
        /// is. A failure undoes only that element's transaction and is listed with the element.
        /// Dimensions are not given up: an element that would lose one fails.
        /// </summary>
        public static PieceReport Split(Document document, IList<Element> elements)
        {
            PieceReport report = new PieceReport();
            if (document == null || elements == null)
            {
                return report;
            }

            List<LevelEntry> levels = CollectLevels(document);
            BusyChecker busy = new BusyChecker(document);
            foreach (Element element in elements)
            {
                string reason = GetBlockingReason(element) ?? busy.GetBusyReason(element.Id);
                if (reason != null)
                {
                    report.AddSkipped(reason);
                    continue;
                }

                string label = DescribeElement(element);
                Transaction transaction = ApiContext.Start(document, StringTable.StoredText117());
                if (transaction == null)
                {
                    Fail(report, label, ApiContext.Refusal);
                    continue;
                }

                TagLossReport tags = new TagLossReport();
                List<ElementId> offenders = null;
                try
                {
                    int pieces = SplitElement(document, element.Id, levels, false, tags, out offenders);
                    if (pieces < 2)
                    {
                        transaction.RollBack();
                        if (pieces < 0) report.Unreadable++;
                        else report.Single++;
                        continue;
                    }

                    string failure;
                    if (!ApiContext.Commit(transaction, out failure))
                    {
                        Fail(report, label, failure);
                        continue;
                    }

                    report.Split++;
                    report.Pieces += pieces;
                    tags.AppendNotes(report, label + ": ");
                }
                catch (Exception ex)
                {
                    if (transaction.HasStarted() && !transaction.HasEnded())
                    {
                        transaction.RollBack();
                    }

                    BlockedException blocked = ex as BlockedException;
                    string why = blocked == null ? ex.Message : blocked.Reason + " " + blocked.Message;
                    Fail(report, label, offenders == null || offenders.Count == 0 ? why : why + " (" + DescribeCategories(document, offenders) + ")");
                }
                finally
                {
                    transaction.Dispose();
                }
            }

            return report;
        }

        private static void Fail(PieceReport report, string label, string why)
        {
            report.Failed++;
            report.Failures.Add(label + ": " + (why ?? string.Empty).Trim());
        }

        /// <summary>
        /// Places each captured tag again on the piece that stands at its height: a plan's cut
        /// height, else the tag head's. A tag that cannot be placed is told as lost.
        /// </summary>
        private static void RestoreTags(Document document, List<TagInfo> tags, List<LevelSegment> segments, List<ElementId> pieces, TagLossReport report)
        {
            List<double[]> bands = segments.Select(segment => new[] { segment.Bottom, segment.Top }).ToList();
            foreach (TagInfo info in tags)
            {
                try
                {
                    int index = NumericHelpers.FindNearestSegment(bands, NumericHelpers.ChooseValue(info.PlanView, info.CutZ, info.Head.Z));
                    Reference reference = new Reference(document.GetElement(pieces[index]));
                    IndependentTag tag = IndependentTag.Create(document, info.TypeId, info.ViewId, reference, info.HasLeader, info.Orientation, info.Head);
                    RestoreLeader(tag, info, reference);
                    report.TagsRestored++;
                }
                catch
                {
                    report.TagProblems.Add(info.Label);
                }
            }
        }
    }
}
