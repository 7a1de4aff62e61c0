/*
 * Deletes the surplus members of duplicate groups and keeps the first id in each group that still
 * exists. RemoveExtras opens one transaction group. RemoveEach then runs a separate transaction
 * per issue with warnings suppressed. The group is merged into the model only if at least one
 * element was deleted. Per-issue problems are collected as text in RemoveResult instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.ModelCheck.Models;

namespace AlraDex.ModelCheck.Services {
    public class RemoveResult {
        public int Deleted;
        /// <summary>
        /// One line per issue that could not be deleted. Issues that were deleted are not listed.
        /// </summary>
        public List<string> Failures = new List<string>();
    }

    /// <summary>Удаляет лишние элементы из дублей. Оставшийся единственный не трогается: одна площадка — один элемент.</summary>
    public static class DuplicateRemover {
        public static RemoveResult RemoveExtras(Document doc, IEnumerable<CheckIssue> issues) {
            var result = new RemoveResult();
            // With no document or no issues, nothing is opened and an empty result is returned.
            if (doc == null || issues == null) return result;
            // На каждую группу дубликатов своя транзакция; общая группа сливается,
            // если удалено хоть что-то, иначе откатывается.
            using (var group = AlraDex.Core.ApiContext.BeginGroup(doc, "AlraDex: удалить дубликаты")) {
                RemoveEach(doc, issues, result);
                // Assimilate folds the successful per-issue transactions into one undo step. If
                // some issues failed and others succeeded, the successful deletions are kept.
                if (result.Deleted > 0) group.Assimilate(); else group.RollBack();
            }
            return result;
        }

        private static void RemoveEach(Document doc, IEnumerable<CheckIssue> issues, RemoveResult result) {
            foreach (var issue in issues) {
                // Skips rows that are not duplicate groups, such as a single-element issue from
                // another check or a group already reduced to one element.
                if (issue == null || issue.RemovableCount <= 0 || issue.Ids.Count < 2) continue;
                // Группа могла смениться после последней проверки: пересчёт списка по текущей модели.
                var ids = issue.Ids.Where(id => Exists(doc, id)).ToList();
                // If only one element survives, there is nothing left to remove.
                if (ids.Count < 2) continue;
                // Keeps the first surviving id. Example: ids [A, B, C] where B has since been
                // deleted leave [A, C], so only C is removed.
                var removable = ids.Skip(1).ToList();
                using (var transaction = AlraDex.Core.ApiContext.Begin(doc, "AlraDex: удалить дубликаты")) {
                    // Installs a preprocessor that removes warnings, so warnings do not get in the
                    // way of the commit. Errors are left in place.
                    transaction.SetFailureHandlingOptions(transaction.GetFailureHandlingOptions()
                        .SetFailuresPreprocessor(new WarningSwallower()));
                    try {
                        doc.Delete(removable);
                    } catch (Exception e) {
                        // Rolls back only this issue's transaction, so the loop can continue with
                        // the next group.
                        transaction.RollBack();
                        result.Failures.Add(AlraDex.Core.RevitErrors.Line(issue.Title, e));
                        continue;
                    }
                    string note;
                    // A false result means Revit rejected the commit. The issue is reported with
                    // Revit's note and adds nothing to Deleted.
                    if (!AlraDex.Core.ApiContext.Commit(transaction, out note)) {
                        result.Failures.Add(AlraDex.Core.ApiContext.RolledBack(issue.Title + ": Revit отменил удаление, модель не изменена.", note));
                        continue;
                    }
                    // Counts the ids passed to Delete. Elements Revit removes along with them are
                    // not counted.
                    result.Deleted += removable.Count;
                }
            }
        }

        private static bool Exists(Document doc, ElementId id) {
            // Any exception is treated the same as a missing element.
            try { var element = doc.GetElement(id); return element != null && element.IsValidObject; } catch { return false; }
        }

        /// <summary>
        /// Drops every message with Warning severity and lets processing continue with whatever
        /// remains.
        /// </summary>
        private class WarningSwallower : IFailuresPreprocessor {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor) {
                foreach (var message in accessor.GetFailureMessages())
                    if (message.GetSeverity() == FailureSeverity.Warning) accessor.DeleteWarning(message);
                return FailureProcessingResult.Continue;
            }
        }
    }
}
