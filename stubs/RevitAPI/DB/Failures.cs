// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `Document.PostFailure(description, severity, ids)` records a failure that the
// open transaction meets when it commits (see Transaction.cs).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FailureSeverity
    {
        Warning,
        Error,
    }

    public enum FailureProcessingResult
    {
        Continue,
        ProceedWithRollBack,
        ProceedWithCommit,
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    /// <summary>One failure met by a transaction.</summary>
    public class FailureMessageAccessor
    {
        private readonly string _description;
        private readonly FailureSeverity _severity;
        private readonly ICollection<ElementId> _failing;

        internal FailureMessageAccessor(string description, FailureSeverity severity, ICollection<ElementId> failing, bool hasResolutions)
        {
            _description = description;
            _severity = severity;
            _failing = failing;
            HasResolution = hasResolutions;
        }

        internal bool HasResolution { get; }

        public string GetDescriptionText() => _description;

        public FailureSeverity GetSeverity() => _severity;

        public ICollection<ElementId> GetFailingElementIds() => _failing;

        public bool HasResolutions() => HasResolution;
    }

    /// <summary>The failures a transaction meets, to delete or resolve.</summary>
    public class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _messages;

        internal FailuresAccessor(Document document, Transaction transaction, List<FailureMessageAccessor> messages)
        {
            Document = document;
            Transaction = transaction;
            _messages = messages;
        }

        internal Transaction Transaction { get; }

        public Document GetDocument() => Document;

        internal Document Document { get; }

        public string GetTransactionName() => Transaction?.Name ?? string.Empty;

        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToList();

        public void DeleteWarning(FailureMessageAccessor message)
        {
            if (message.GetSeverity() != FailureSeverity.Warning)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("Only a warning can be deleted.");
            }

            _messages.Remove(message);
        }

        public void DeleteAllWarnings() => _messages.RemoveAll(m => m.GetSeverity() == FailureSeverity.Warning);

        public void ResolveFailure(FailureMessageAccessor message)
        {
            if (!message.HasResolutions())
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The failure has no resolution.");
            }

            _messages.Remove(message);
        }

        internal bool HasErrors() => _messages.Any(m => m.GetSeverity() != FailureSeverity.Warning);
    }
}
