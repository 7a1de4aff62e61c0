using System;
using System.Collections.Generic;
using System.Linq;
using App.Relations;
using Strings;

namespace App.Model;

/// <summary>
/// Compares the snapshot stored on each cube with the elements it covers now, in the document and its loaded
/// links, and collects what changed.
/// </summary>
public static class CubeEvaluator
{
    /// <summary>The result of one pass over the model.</summary>
    public sealed class EvaluationResult
    {
        /// <summary>False when neither the document nor any loaded link has anything to judge against. Never a
        /// "nothing wrong" to act on.</summary>
        public bool CanJudge;
        /// <summary>
        /// Cubes whose notes are all informational are still listed in Cubes but not counted here.
        /// </summary>
        public int Deviating { get { return Cubes.Count(d => d.Items.Any(note => !note.Informational)); } }
        public List<CubeRecord> Cubes = new List<CubeRecord>();
        /// <summary>
        /// Cubes with an empty snapshot or no parsable records are counted here and left out of
        /// Cubes.
        /// </summary>
        public int NoSnapshot;
    }

    public static EvaluationResult EvaluateCubes(Autodesk.Revit.DB.Document doc, IEnumerable<Autodesk.Revit.DB.FamilyInstance> cubes)
    {
        var result = new EvaluationResult();
        // Null input gives CanJudge false, the same as having nothing to judge against.
        if (doc == null || cubes == null) return result;

        bool linked;
        var live = ClashFinder.CollectLinks(doc, out linked);
        // CanJudge is true when the document or any loaded link has MEP elements.
        result.CanJudge = ClashFinder.HasMepElements(doc) || live.Any(link => ClashFinder.HasMepElements(link.Doc));
        if (!result.CanJudge) return result;                  // nothing to compare against — say so, never "all fine"

        // Many cubes reference the same element — each target is looked up once.
        var byId = new Dictionary<string, ElementState>(StringComparer.Ordinal);
        // Both caches last for this pass only, so changes made to the model later are seen on the
        // next call.
        var byTarget = new Dictionary<string, FoundElement>(StringComparer.Ordinal);

        foreach (var cube in cubes)
        {
            //  1. Snapshot deleted or unreadable = we cannot tell — say so, never call it deviating.
            string snapshot = SnapshotStorage.ReadText(cube);
            if (snapshot.Length == 0) { result.NoSnapshot++; continue; }
            var covered = TraceSerializer.ParseRecords(snapshot);
            if (covered.Count == 0) { result.NoSnapshot++; continue; }

            var data = new CubeRecord
            {
                CubeId = cube.Id,
                Name = SleeveMatcher.GetName(cube),
                Status = SleeveMatcher.GetText(cube, StringTable.GetString12()),
                Locked = OpeningUtilities.IsDoorOrWindowKind(cube),
                Key = SleeveMatcher.GetText(cube, StringTable.GetString15()),
            };

            foreach (var c in covered)
            {
                //  2. The covered element read back — an element of this document, or of a linked one.
                var parts = c.Key.Split('|');
                // The key holds the target id, then optionally the host id after '|'. A key
                // without '|' gives an empty host, which FindFrame reports as missing.
                string targetId = parts[0];
                string via = parts.Length > 1 ? parts[1] : string.Empty;
                string chain = PackedValues.GetDetailPart(c.Key);
                // The target is looked up with the note part of the key, and the host with the
                // detail part.
                var found = FindTarget(doc, live, byTarget, targetId, PackedValues.GetNotePart(c.Key));
                var frames = FindFrame(doc, live, linked, byId, via, chain);

                //  3. Compare the record with what is there now.
                var verdict = found.Found ? LookupStatus.Found : linked ? LookupStatus.MissingLink : LookupStatus.Missing;
                data.Items.AddRange(ChangeDetector.DetectChanges(c, found.Snap, frames.Snap, frames.State, verdict));
            }

            // Identical notes are kept once.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // HashSet.Add returns false on repeats, so the first note with each text stays and the
            // order is kept.
            data.Items = data.Items.Where(note => seen.Add(note.Text)).ToList();
            // Cubes with no notes are not returned.
            if (data.Items.Count > 0) result.Cubes.Add(data);
        }
        return result;
    }

    /// <summary>The covered element by its unique id, locally or in a link, looked up once per key.</summary>
    static FoundElement FindTarget(Autodesk.Revit.DB.Document doc, System.Collections.Generic.List<ClashFinder.LinkedDocument> live,
        System.Collections.Generic.Dictionary<string, FoundElement> cache, string targetId, string chain)
    {
        string cacheKey = targetId + StringTable.GetString644() + chain;
        FoundElement cached;
        if (cache.TryGetValue(cacheKey, out cached)) return cached;

        cached = new FoundElement();
        if (!string.IsNullOrEmpty(targetId))
        {
            try
            {
                // Local first, then any loaded link; chained ones look up their own document only.
                var local = chain == null ? doc.GetElement(targetId) : null;
                if (local != null && local.IsValidObject) { cached.Found = true; cached.Snap = ClashFinder.ToLineSnapshot(local); }
                else foreach (var frame in chain == null ? live : live.Where(link => string.Equals(link.Chain, chain, StringComparison.Ordinal)))
                {
                    Autodesk.Revit.DB.Element el = null;
                    // A link whose lookup throws is skipped and the search goes on.
                    try { el = frame.Doc.GetElement(targetId); } catch { }
                    if (el != null && el.IsValidObject) { cached.Found = true; cached.Snap = ClashFinder.ToLineSnapshot(el, frame.Transform); break; }
                }
            }
            catch { cached = new FoundElement(); }
        }
        cache[cacheKey] = cached;
        return cached;
    }

    /// <summary>The host element a record names and its state, looked up once per key.</summary>
    static ElementState FindFrame(Autodesk.Revit.DB.Document doc, System.Collections.Generic.List<ClashFinder.LinkedDocument> live, bool linked,
        System.Collections.Generic.Dictionary<string, ElementState> cache, string roomId, string chain)
    {
        string cacheKey = roomId + StringTable.GetString644() + chain;
        ElementState cached;
        if (cache.TryGetValue(cacheKey, out cached)) return cached;

        // This default stays, and is cached, when the id is empty, nothing matches or the lookup
        // throws.
        cached = new ElementState { State = linked ? LookupStatus.MissingLink : LookupStatus.Missing };
        if (!string.IsNullOrEmpty(roomId))
        {
            try
            {
                var element = chain == null ? doc.GetElement(roomId) : null;
                // A local host is taken with the identity transform. A linked one passes its
                // link's transform.
                if (element != null && element.IsValidObject) cached = new ElementState { State = LookupStatus.Found, Snap = ClashFinder.BuildSolidSnapshot(element, Autodesk.Revit.DB.Transform.Identity) };
                else foreach (var frame in chain == null ? live : live.Where(link => string.Equals(link.Chain, chain, StringComparison.Ordinal)))
                {
                    Autodesk.Revit.DB.Element other = null;
                    try { other = frame.Doc.GetElement(roomId); } catch { }
                    if (other != null && other.IsValidObject) { cached = new ElementState { State = LookupStatus.Found, Snap = ClashFinder.BuildSolidSnapshot(other, frame.Transform) }; break; }
                }
            }
            catch { }
        }
        cache[cacheKey] = cached;
        return cached;
    }

    sealed class ElementState
    {
        public LookupStatus State;
        public HostGeometry Snap;
    }

    sealed class FoundElement
    {
        public bool Found;
        public TraceGeometry Snap;
    }
}
