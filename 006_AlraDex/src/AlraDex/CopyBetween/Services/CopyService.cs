using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.CopyBetween.Models;
using AlraDex.Core;
using DuplicateTypesPolicy = CopyBetween.Core.ConflictAction;

namespace AlraDex.CopyBetween.Services
{
    /// <summary>What one target got from a copy run.</summary>
    public class CopyReport
    {
        public string DocumentTitle { get; set; }
        public int Copied { get; set; }
        public int Skipped { get; set; }
        public List<string> Failures { get; } = new List<string>();
    }

    /// <summary>Reads names in the open models and copies items from one model into another.</summary>
    public static class CopyService
    {
        /// <summary>The document's title, or a placeholder when it has none or cannot be read.</summary>
        public static string SafeTitle(Document doc)
        {
            string title;
            try { title = doc.Title; } catch { title = null; }
            return string.IsNullOrEmpty(title) ? "(без имени)" : title;
        }

        /// <summary>The names of the kind's items in the document.</summary>
        public static List<string> ExistingNames(Document doc, CopyKind kind)
        {
            var names = new List<string>();
            foreach (var e in kind.Collect(doc))
            {
                try { if (!string.IsNullOrEmpty(e.Name)) names.Add(e.Name); } catch { }
            }
            return names;
        }

        /// <summary>
        /// Copies the source's items of the kind into the target in one transaction. With
        /// skipExisting, items whose name the target already has (ignoring case) are skipped;
        /// types whose names the target has are taken from the target, or abort the copy.
        /// Nothing is saved.
        /// </summary>
        public static CopyReport CopyTo(Document source, Document target, CopyKind kind, List<ElementId> ids,
            bool skipExisting, DuplicateTypesPolicy policy)
        {
            var report = new CopyReport { DocumentTitle = SafeTitle(target) };
            var taken = new HashSet<string>(skipExisting ? ExistingNames(target, kind) : new List<string>(),
                StringComparer.OrdinalIgnoreCase);
            var copy = new List<ElementId>();
            foreach (var e in kind.Matching(source, ids))
            {
                if (taken.Contains(e.Name)) report.Skipped++;
                else copy.Add(e.Id);
            }
            if (copy.Count == 0) return report;

            using (var tx = ApiContext.Begin(target, "AlraDex: перенос из «" + SafeTitle(source) + "»"))
            {
                try
                {
                    var options = new CopyPasteOptions();
                    options.SetDuplicateTypeNamesHandler(new DuplicateTypesHandler(policy));
                    ElementTransformUtils.CopyElements(source, copy, target, Transform.Identity, options);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Disposing the open transaction rolls it back: the target is left as it was.
                    report.Failures.Add("В модели есть типы с теми же именами: перенос прерван, модель не изменена.");
                    return report;
                }
                catch (Exception ex)
                {
                    report.Failures.Add(RevitErrors.Explain(ex));
                    return report;
                }
                string error;
                if (ApiContext.Commit(tx, out error)) report.Copied = copy.Count;
                else report.Failures.Add(ApiContext.RolledBack("Revit отменил перенос, модель не изменена.", error));
            }
            return report;
        }

        /// <summary>Answers Revit when copied types have names the target already holds.</summary>
        private sealed class DuplicateTypesHandler : IDuplicateTypeNamesHandler
        {
            private readonly DuplicateTypesPolicy _policy;

            public DuplicateTypesHandler(DuplicateTypesPolicy policy) { _policy = policy; }

            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
            {
                return _policy == DuplicateTypesPolicy.Abort ? DuplicateTypeAction.Abort : DuplicateTypeAction.UseDestinationTypes;
            }
        }
    }
}
