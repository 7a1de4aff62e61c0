/*
 * Failure preprocessor for Revit transactions: it deletes every failure message of Warning
 * severity and returns Continue, so errors stay in place and the transaction goes on.
 */
using Autodesk.Revit.DB;

namespace AlraDex.LinkManager.Services
{
    /// <summary>
    /// Удаляет предупреждения Revit во время транзакции.
    /// </summary>
    internal class WarningSwallower : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
        {
            foreach (FailureMessageAccessor f in a.GetFailureMessages())
            {
                if (f.GetSeverity() == FailureSeverity.Warning)
                    a.DeleteWarning(f);
            }
            return FailureProcessingResult.Continue;
        }
    }
}
