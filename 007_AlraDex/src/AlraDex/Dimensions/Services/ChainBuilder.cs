using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace AlraDex.Dimensions.Services
{
    /// <summary>
    ///     Сборка одной цепочки размеров по точкам привязки вдоль заданной размерной линии.
    /// </summary>
    internal static class ChainBuilder
    {
        internal enum Outcome
        {
            /// <summary>Размер построен.</summary>
            Built,

            /// <summary>Ссылок меньше двух, или Revit не принял создание.</summary>
            Nothing,

            /// <summary>Такой размер на виде уже есть.</summary>
            Duplicate
        }

        /// <summary>Ссылка для размера и её положение вдоль размерной линии.</summary>
        internal struct Station
        {
            public Reference Reference;
            public double At;
        }

        /// <summary>
        ///     Строит цепочку по ссылкам <paramref name="stations" />: соседи ближе
        ///     <paramref name="mergeCloserThan" /> схлопываются, повторные ссылки отбрасываются. Если такой размер
        ///     уже есть в <paramref name="known" />, ничего не создаётся.
        /// </summary>
        internal static Outcome Build(
            Document doc,
            View view,
            List<Station> stations,
            XYZ lineStart,
            XYZ lineEnd,
            DimensionType type,
            double mergeCloserThan,
            DimensionDuplicates.Set known,
            IList<Dimension> built)
        {
            // Null inputs are reported as Nothing rather than thrown, so one bad wall does not
            // stop a batch.
            if (doc == null || view == null || stations == null || lineStart == null || lineEnd == null)
            {
                return Outcome.Nothing;
            }

            // A zero-length line has no direction for the chain or for the duplicate signature.
            if (lineStart.DistanceTo(lineEnd) < 1e-6)
            {
                return Outcome.Nothing;
            }

            // Stations must be sorted by position before thinning, which compares only with the
            // last kept one.
            var ordered = stations
                .Where(s => s.Reference != null)
                .OrderBy(s => s.At)
                .ToList();

            // Слишком близкие соседи схлопываются в одну отметку.
            {
                var thinned = new List<Station>();
                foreach (Station station in ordered)
                {
                    // The first of a close group wins, and distances count from it, not from the
                    // dropped neighbour. Example: with limit 5 at 0, 3, 6 the kept ones are 0 and
                    // 6.
                    if (mergeCloserThan > 0 && thinned.Count > 0 &&
                        station.At - thinned[thinned.Count - 1].At < mergeCloserThan)
                    {
                        continue;
                    }

                    thinned.Add(station);
                }

                ordered = thinned;
            }

            if (ordered.Count < 2)
            {
                return Outcome.Nothing;
            }

            // Одна и та же ссылка дважды в цепочку не попадает.
            var references = new ReferenceArray();
            var taken = new HashSet<string>(StringComparer.Ordinal);
            foreach (Station station in ordered)
            {
                string representation;
                try
                {
                    // The stable representation identifies the same face across Reference
                    // instances; a reference that cannot produce one is skipped.
                    representation = station.Reference.ConvertToStableRepresentation(doc);
                }
                catch
                {
                    continue;
                }

                if (string.IsNullOrEmpty(representation) || !taken.Add(representation))
                {
                    continue;
                }

                references.Append(station.Reference);
            }

            // Deduplication can leave fewer than two references even after thinning passed.
            if (references.Size < 2)
            {
                return Outcome.Nothing;
            }

            DimensionDuplicates.Signature signature = DimensionDuplicates.Of(references, lineStart, lineEnd);
            // First check, before creation, against signatures known on the view.
            if (known.Contains(signature))
            {
                return Outcome.Duplicate;
            }

            var line = Line.CreateBound(lineStart, lineEnd);
            Dimension dimension = type != null
                ? doc.Create.NewDimension(view, line, references, type)
                : doc.Create.NewDimension(view, line, references);
            if (dimension == null)
            {
                return Outcome.Nothing;
            }

            // The created dimension is collected for Sweep, which checks it again after
            // regeneration.
            built.Add(dimension);
            return Outcome.Built;
        }

        /// <summary>
        ///     Вторая ступень проверки, уже после регенерации: размеры из <paramref name="built" />, совпавшие с
        ///     известными, удаляются, остальные добавляются в <paramref name="known" />. Возвращает число удалённых.
        /// </summary>
        internal static int Sweep(Document doc, IList<Dimension> built, DimensionDuplicates.Set known)
        {
            if (built == null || built.Count == 0)
            {
                return 0;
            }

            // Revit may move or rebind references on creation, so actual geometry is compared only
            // after regeneration.
            DimensionDuplicates.Settle(doc);

            int removed = 0;
            foreach (Dimension dimension in built)
            {
                DimensionDuplicates.Signature signature = DimensionDuplicates.Actual(dimension);
                if (known.Contains(signature))
                {
                    try
                    {
                        // A deletion that fails is not counted and its signature is not added to
                        // known.
                        doc.Delete(dimension.Id);
                        removed++;
                    }
                    catch
                    {
                        // Не удалился — оставляем как есть.
                    }

                    continue;
                }

                // Kept dimensions become known, so a later identical chain in the same run is also
                // removed.
                known.Add(signature);
            }

            return removed;
        }
    }
}
