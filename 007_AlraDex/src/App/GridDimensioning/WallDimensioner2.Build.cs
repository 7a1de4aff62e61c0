using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.Dimensions.Services;

namespace App.GridDimensioning
{
    // The half of WallDimensioner2 that its file calls and does not hold: the run over the walls, and the test of a
    // face's direction.
    public static partial class WallDimensioner2
    {
        /// <summary>
        /// Builds one dimension string per wall in one transaction: curved and unsupported walls are counted and
        /// skipped, strings already on the view are not built again (checked before and after regeneration).
        /// </summary>
        /// <param name="distance">Distance of the dimension line beyond the wall, in sheet millimetres.</param>
        /// <param name="includeNeighbours">Also reference the faces of walls that abut the run.</param>
        public static DimensionSummary CreateDimensions(
            Autodesk.Revit.DB.Document document,
            Autodesk.Revit.DB.View view,
            IList<Autodesk.Revit.DB.Wall> walls,
            WallSide side,
            bool includeInserts,
            double distance,
            DimensionType dimensionType,
            bool includeNeighbours)
        {
            var summary = new DimensionSummary();
            if (document == null || view == null || walls == null || walls.Count == 0) return summary;
            double reach = distance * MmToFeet * (view.Scale > 0 ? view.Scale : 1);
            using (Transaction transaction = ApiContext.Begin(document, "AlraDex: размеры по стенам"))
            {
                DimensionDuplicates.Set registry = DimensionDuplicates.OnView(document, view);
                if (registry.Problem != null) summary.Failures.Add(registry.Problem);
                WallIndex index = includeNeighbours ? WallIndex.Build(document, view) : null;
                var built = new List<Autodesk.Revit.DB.Dimension>();
                foreach (var wall in walls)
                {
                    if (DescribeWallIssue(wall) != null)
                    {
                        Curve curve = (wall?.Location as LocationCurve)?.Curve;
                        if (curve != null && !(curve is Line)) summary.Curved++;
                        else summary.Unsupported++;
                        continue;
                    }

                    try
                    {
                        switch (DimensionWall(document, view, wall, side, includeInserts, reach, dimensionType, registry, includeNeighbours, index, out var dimension))
                        {
                            case DimensionOutcome.Built:
                                summary.Chains++;
                                built.Add(dimension);
                                break;
                            case DimensionOutcome.Duplicate:
                                summary.Duplicates++;
                                break;
                            default:
                                summary.Empty++;
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        summary.Failures.Add(RevitErrors.Line("Стена " + wall.Id, ex));
                    }
                }

                RemoveDuplicates(document, built, registry, out int removed);
                summary.Chains -= removed;
                summary.Duplicates += removed;
                if (!ApiContext.Commit(transaction, out string problem))
                {
                    var rolledBack = new DimensionSummary();
                    rolledBack.Failures.Add(ApiContext.RolledBack("Revit отменил построение, вид не изменён.", problem));
                    return rolledBack;
                }
            }

            return summary;
        }

        /// <summary>Faces that a run along the direction measures: those facing along it, either way.</summary>
        private static class DirectionMatch
        {
            internal static bool IsParallel(double dot) => Math.Abs(dot) >= 0.9999;
        }
    }
}
