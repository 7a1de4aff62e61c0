using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.Core.Elements;

namespace AlraDex.Dimensions.Services;

/// <summary>
/// Breaks a dimension chain into its individual segments.
///
/// Revit has no command for that: the segments of a chain can be touched one
/// at a time, but each new dimension has to be created here, along that
/// segment's own references, and the texts the user typed over them have to
/// be carried onto it. Doing it by hand means selecting the segment, finding
/// the same two references again, creating a line next to it, and copying
/// what is on it.
/// </summary>
public static class SplitDimensionService
{
    /// <summary>
    /// Counts for one run of Split. Split is chains replaced, Created is the new dimensions made
    /// from them, Skipped is chains left alone with nothing to report.
    /// </summary>
    public class Result
    {
        public int Split { get; set; }
        public int Created { get; set; }
        public int Skipped { get; set; }
        public List<string> Failures { get; } = new List<string>();
    }

    /// <summary>
    /// Splits every given dimension. Chains with fewer than two segments are
    /// left alone and counted as skipped; a chain that cannot be split is left
    /// as it was and reported as a failure.
    /// </summary>
    public static Result Split(Document doc, View view, IList<Dimension> dimensions)
    {
        var result = new Result();
        if (doc == null || view == null || dimensions == null || dimensions.Count == 0) return result;

        // One outer transaction for the whole run, with a subtransaction per chain, so a chain
        // that throws is rolled back alone while the others still commit together.
        using (var trans = ApiContext.Begin(doc, "AlraDex: разбить размеры"))
        {
            foreach (var dimension in dimensions)
            {
                if (dimension == null) continue;
                using (var sub = new SubTransaction(doc))
                {
                    sub.Start();
                    try
                    {
                        var notes = new List<string>();
                        var created = SplitOne(doc, view, dimension, notes);
                        // Zero comes back only for a chain of fewer than two segments; rolling it
                        // back keeps the subtransaction from committing an empty change.
                        if (created > 0)
                        {
                            sub.Commit();
                            result.Split++;
                            result.Created += created;
                            // Notes are added only when the chain was split: they describe texts
                            // that did not carry over onto dimensions that now exist.
                            result.Failures.AddRange(notes);
                        }
                        else
                        {
                            sub.RollBack();
                            result.Skipped++;
                        }
                    }
                    catch (Exception ex)
                    {
                        try { sub.RollBack(); } catch { /* no open transaction */ }
                        result.Failures.Add(RevitErrors.Line(Describe(dimension), ex));
                    }
                }
            }

            // If Revit refuses the outer commit, nothing of this run survives, so the per-chain
            // counts are dropped and only the rollback message is returned.
            if (!ApiContext.Commit(trans, out var error))
                return new Result { Failures = { ApiContext.RolledBack("Revit отменил правку, вид не изменён.", error) } };
        }

        return result;
    }

    private static int SplitOne(Document doc, View view, Dimension dimension, List<string> notes)
    {
        if (dimension.NumberOfSegments < 2) return 0;
        // A chain whose underlying line cannot be recreated is left untouched
        // rather than guessed at.
        if (!(dimension.Curve is Line line))
            throw new InvalidOperationException("разбиваются только прямые размеры, цепочка оставлена как была.");

        var references = dimension.References?.Cast<Reference>().Where(r => r != null).ToList() ?? new List<Reference>();
        // A chain of two segments or more needs at least three references;
        // with fewer there is nothing to rebuild the segments from.
        if (references.Count < 3)
            throw new InvalidOperationException("Revit не отдал привязки цепочки, она оставлена как была.");

        var type = dimension.DimensionType;
        var source = dimension.Segments;
        // An unbound line has no ends; a one-foot span from its origin along its direction gives
        // the same line for NewDimension to place on.
        var span = line.IsBound ? Line.CreateBound(line.GetEndPoint(0), line.GetEndPoint(1)) : Line.CreateBound(line.Origin, line.Origin + line.Direction);

        // Every new segment is drawn on the same line as the chain: the
        // segments of one chain are aligned in Revit, so bending any of them
        // here would leave the result looking nothing like the original.
        var created = new List<Dimension>();
        // Each neighbouring pair of references bounds one segment: four references give three
        // dimensions, 0-1, 1-2 and 2-3.
        for (int i = 0; i < references.Count - 1; i++)
        {
            var pair = new ReferenceArray();
            pair.Append(references[i]);
            pair.Append(references[i + 1]);

            Dimension fresh;
            try
            {
                fresh = type != null
                    ? doc.Create.NewDimension(view, span, pair, type)
                    : doc.Create.NewDimension(view, span, pair);
            }
            catch (Exception ex)
            {
                // Throwing here, not skipping, makes the caller roll back every segment already
                // created, so the chain is never left half split.
                throw new InvalidOperationException(
                    "сегмент " + (i + 1) + " из " + (references.Count - 1) + " не встал (" + RevitErrors.Explain(ex) + "), цепочка оставлена как была.");
            }
            if (fresh == null) throw new InvalidOperationException("сегмент " + (i + 1) + " из " + (references.Count - 1) + " не встал, цепочка оставлена как была.");
            created.Add(fresh);
        }

        // Texts are matched to segments by index, which only holds when the chain had exactly as
        // many segments as dimensions were made.
        if (source != null && source.Size == created.Count)
        {
            // First the value and the decoration, because both work out the
            // size and the place of the text and can move the text outside the
            // range it was given before it is asked for again.
            var reposition = false;
            for (int i = 0; i < created.Count; i++)
                reposition |= CopyText(source[i], created[i], i + 1, position: false, notes, dimension);

            if (reposition)
            {
                // Text positions are read against the regenerated values; without this the new
                // dimensions still carry the sizes from before the copy.
                doc.Regenerate();
                for (int i = 0; i < created.Count; i++)
                    CopyText(source[i], created[i], i + 1, position: true, notes, dimension);
            }
        }
        else if (HasText(dimension))
        {
            notes.Add(Describe(dimension) + ": подписи сегментов не перенесены, проверьте новые размеры.");
        }

        // The original is deleted only after every segment exists, inside the same subtransaction,
        // so a failure brings it back.
        doc.Delete(dimension.Id);
        return created.Count;
    }

    /// <summary>
    /// Copies what the user typed over one segment onto the new dimension.
    /// Prefix, suffix and the above/below lines are replaced: a new dimension
    /// has none of its own, so nothing typed on the segment is overwritten.
    /// Reports whether the text position wants a second pass once the values
    /// are regenerated, because the text may have moved outside its segment.
    /// </summary>
    private static bool CopyText(DimensionSegment source, Dimension target, int number, bool position, List<string> notes, Dimension chain)
    {
        try
        {
            // First pass: the texts only. The return value asks for the second, position, pass.
            if (!position)
            {
                // Empty fields are not written, so a new dimension keeps its own defaults where
                // the segment had nothing typed.
                if (!string.IsNullOrEmpty(source.ValueOverride)) target.ValueOverride = source.ValueOverride;
                if (!string.IsNullOrEmpty(source.Prefix)) target.Prefix = source.Prefix;
                if (!string.IsNullOrEmpty(source.Suffix)) target.Suffix = source.Suffix;
                if (!string.IsNullOrEmpty(source.Above)) target.Above = source.Above;
                if (!string.IsNullOrEmpty(source.Below)) target.Below = source.Below;
                return source.IsTextPositionAdjustable();
            }

            if (source.IsTextPositionAdjustable() && target.IsTextPositionAdjustable())
                target.TextPosition = source.TextPosition;
            return false;
        }
        catch (Exception ex)
        {
            // A failed copy is noted and the split still stands; it does not roll back the chain.
            notes.Add(RevitErrors.Line(Describe(chain) + ": " + (position ? "положение текста" : "подписи") + " сегмента " + number + " не перенесены", ex));
            return false;
        }
    }

    private static bool HasText(Dimension dimension)
    {
        try
        {
            foreach (DimensionSegment segment in dimension.Segments)
            {
                if (!string.IsNullOrEmpty(segment.ValueOverride) || !string.IsNullOrEmpty(segment.Prefix) ||
                    !string.IsNullOrEmpty(segment.Suffix) || !string.IsNullOrEmpty(segment.Above) || !string.IsNullOrEmpty(segment.Below))
                    return true;
            }
        }
        catch { /* nothing typed to lose */ }
        return false;
    }

    private static string Describe(Dimension dimension)
    {
        try { return "Размер, Id " + ElementIds.Text(dimension.Id); }
        catch { return "Размер"; }
    }
}
