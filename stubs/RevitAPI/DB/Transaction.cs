// Stand-in for Revit's API: a plain in-memory model, not Revit.
// RollBack undoes what the transaction did to the document's elements (added, deleted, parameter
// values set) and a sub-transaction's or transaction's kept steps join the enclosing one. On Commit, the failures that
// the host posted with `Document.PostFailure` go to the transaction's failures preprocessor and
// then to the application's FailuresProcessing handlers; an error still left rolls the commit back.
using System;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        RolledBack,
        Committed,
    }

    /// <summary>Start/end bookkeeping shared by Transaction, TransactionGroup and SubTransaction.</summary>
    public abstract class TransactionBase : IDisposable
    {
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        protected TransactionBase(Document document, string name)
        {
            Document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            Name = name;
        }

        public Document Document { get; }

        public string Name { get; set; }

        public bool IsValidObject => true;

        public string GetName() => Name;

        public void SetName(string name) => Name = name;

        public TransactionStatus GetStatus() => _status;

        public bool HasStarted() => _status != TransactionStatus.Uninitialized;

        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public virtual TransactionStatus Start()
        {
            if (HasStarted())
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            }

            _status = TransactionStatus.Started;
            Document.BeginUndo();
            return _status;
        }

        public TransactionStatus Commit()
        {
            Open();
            _status = Finish();
            Document.EndUndo(_status == TransactionStatus.Committed);
            Ended();
            return _status;
        }

        public TransactionStatus RollBack()
        {
            Open();
            _status = TransactionStatus.RolledBack;
            Document.EndUndo(false);
            Ended();
            return _status;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started)
            {
                RollBack();
            }
        }

        protected virtual TransactionStatus Finish() => TransactionStatus.Committed;

        protected virtual void Ended()
        {
        }

        private void Open()
        {
            if (_status != TransactionStatus.Started)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started or has already ended.");
            }
        }
    }

    /// <summary>A change of a document.</summary>
    public class Transaction : TransactionBase
    {
        private FailureHandlingOptions _options = new FailureHandlingOptions();

        public Transaction(Document document)
            : this(document, string.Empty)
        {
        }

        public Transaction(Document document, string name)
            : base(document, name)
        {
        }

        public override TransactionStatus Start()
        {
            if (Document.OpenTransaction != null)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is open on this document.");
            }

            TransactionStatus status = base.Start();
            Document.OpenTransaction = this;
            return status;
        }

        public TransactionStatus Start(string name)
        {
            Name = name;
            return Start();
        }

        public FailureHandlingOptions GetFailureHandlingOptions() => _options;

        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;

        protected override TransactionStatus Finish()
        {
            FailuresAccessor failures = Document.TakeFailures(this);
            if (failures.GetFailureMessages().Count == 0)
            {
                return TransactionStatus.Committed;
            }

            FailureProcessingResult result = _options.Preprocessor?.PreprocessFailures(failures) ?? FailureProcessingResult.Continue;
            if (result == FailureProcessingResult.ProceedWithRollBack)
            {
                return TransactionStatus.RolledBack;
            }

            result = Document.Application?.RaiseFailuresProcessing(Document, failures) ?? FailureProcessingResult.Continue;
            if (result == FailureProcessingResult.ProceedWithRollBack || failures.HasErrors())
            {
                return TransactionStatus.RolledBack;
            }

            return TransactionStatus.Committed;
        }

        protected override void Ended()
        {
            Document.OpenTransaction = null;
        }
    }

    /// <summary>Several transactions as one step.</summary>
    public class TransactionGroup : TransactionBase
    {
        public TransactionGroup(Document document)
            : this(document, string.Empty)
        {
        }

        public TransactionGroup(Document document, string name)
            : base(document, name)
        {
        }

        public TransactionStatus Assimilate() => Commit();
    }

    /// <summary>A part of an open transaction.</summary>
    public class SubTransaction : TransactionBase
    {
        public SubTransaction(Document document)
            : base(document, string.Empty)
        {
        }
    }

    /// <summary>How a transaction handles its failures.</summary>
    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }

        public bool ClearAfterRollback { get; private set; }

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
        {
            Preprocessor = preprocessor;
            return this;
        }

        public FailureHandlingOptions SetClearAfterRollback(bool clear)
        {
            ClearAfterRollback = clear;
            return this;
        }
    }
}
