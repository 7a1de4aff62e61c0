// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: the host builds these arguments and raises them through
// Application.Raise* (ApplicationServices/Application.cs).
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Events
{
    public enum UndoOperation
    {
        TransactionCommitted,
        TransactionUndone,
        TransactionRedone,
        TransactionRolledBack,
        TransactionGroupRolledBack,
        OperationUndefined,
    }

    public enum RevitAPIEventStatus
    {
        Cancelled = -1,
        Succeeded = 0,
        Failed = 1,
    }

    public class RevitAPIEventArgs : EventArgs
    {
    }

    /// <summary>Arguments of an event about one document.</summary>
    public class RevitAPISingleEventArgs : RevitAPIEventArgs
    {
        public RevitAPISingleEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }

        public bool Cancellable => false;
    }

    /// <summary>What one transaction (or undo, redo) changed in a document.</summary>
    public class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        private readonly Document _document;
        private readonly IList<string> _transactionNames;
        private readonly ICollection<ElementId> _added;
        private readonly ICollection<ElementId> _modified;
        private readonly ICollection<ElementId> _deleted;

        public DocumentChangedEventArgs(Document document, UndoOperation operation, IList<string> transactionNames, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted)
        {
            _document = document;
            Operation = operation;
            _transactionNames = transactionNames ?? new List<string>();
            _added = added ?? new List<ElementId>();
            _modified = modified ?? new List<ElementId>();
            _deleted = deleted ?? new List<ElementId>();
        }

        public UndoOperation Operation { get; }

        public Document GetDocument() => _document;

        public IList<string> GetTransactionNames() => _transactionNames;

        public ICollection<ElementId> GetAddedElementIds() => _added;

        public ICollection<ElementId> GetModifiedElementIds() => _modified;

        public ICollection<ElementId> GetDeletedElementIds() => _deleted;
    }

    public class DocumentClosingEventArgs : RevitAPISingleEventArgs
    {
        public DocumentClosingEventArgs(Document document)
            : base(document)
        {
        }
    }

    public class DocumentSynchronizingWithCentralEventArgs : RevitAPISingleEventArgs
    {
        public DocumentSynchronizingWithCentralEventArgs(Document document)
            : base(document)
        {
        }
    }

    public class DocumentSynchronizedWithCentralEventArgs : RevitAPISingleEventArgs
    {
        public DocumentSynchronizedWithCentralEventArgs(Document document)
            : base(document)
        {
        }

        public RevitAPIEventStatus Status { get; set; }
    }

    public class DocumentReloadingLatestEventArgs : RevitAPISingleEventArgs
    {
        public DocumentReloadingLatestEventArgs(Document document)
            : base(document)
        {
        }
    }

    public class DocumentReloadedLatestEventArgs : RevitAPISingleEventArgs
    {
        public DocumentReloadedLatestEventArgs(Document document)
            : base(document)
        {
        }

        public RevitAPIEventStatus Status { get; set; }
    }

    public class DocumentWorksharingEnabledEventArgs : RevitAPIEventArgs
    {
        private readonly Document _document;

        public DocumentWorksharingEnabledEventArgs(Document document)
        {
            _document = document;
        }

        public Document GetDocument() => _document;
    }

    /// <summary>A link (Revit model, CAD ...) was opened in the document.</summary>
    public class LinkedResourceOpenedEventArgs : RevitAPISingleEventArgs
    {
        public LinkedResourceOpenedEventArgs(Document document, string linkedResourcePathName)
            : base(document)
        {
            LinkedResourcePathName = linkedResourcePathName;
        }

        public string LinkedResourcePathName { get; }
    }

    public class ApplicationInitializedEventArgs : RevitAPIEventArgs
    {
    }

    /// <summary>Failures met by a committing transaction, for the handlers to resolve.</summary>
    public class FailuresProcessingEventArgs : RevitAPIEventArgs
    {
        private readonly FailuresAccessor _accessor;
        private FailureProcessingResult _result = FailureProcessingResult.Continue;

        public FailuresProcessingEventArgs(FailuresAccessor accessor)
        {
            _accessor = accessor;
        }

        public FailuresAccessor GetFailuresAccessor() => _accessor;

        public FailureProcessingResult GetProcessingResult() => _result;

        public void SetProcessingResult(FailureProcessingResult result) => _result = result;
    }
}
