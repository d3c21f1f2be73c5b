// Stand-in for the Revit API (Autodesk.Revit.DB transactions and failures), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }

    public enum FailureProcessingResult { Continue = 0, ProceedWithRollBack = 1, ProceedWithCommit = 2, WaitForUserInput = 3 }

    public enum FailureSeverity { None = 0, Warning = 1, Error = 2, DocumentCorruption = 3 }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public partial class FailureMessageAccessor
    {
        private readonly FailureSeverity _severity;
        private readonly string _description;

        public FailureMessageAccessor(FailureSeverity severity, string description)
        {
            _severity = severity;
            _description = description;
        }

        public FailureSeverity GetSeverity() => _severity;
        public string GetDescriptionText() => _description;
    }

    /// <summary>The failures raised while a transaction commits.</summary>
    public partial class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _messages;

        public FailuresAccessor(IEnumerable<FailureMessageAccessor> messages) { _messages = new List<FailureMessageAccessor>(messages); }

        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.AsReadOnly();
        public FailureSeverity GetSeverity()
        {
            FailureSeverity worst = FailureSeverity.None;
            foreach (var m in _messages) if (m.GetSeverity() > worst) worst = m.GetSeverity();
            return worst;
        }

        public void DeleteWarning(FailureMessageAccessor message)
        {
            if (message.GetSeverity() != FailureSeverity.Warning)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Only warnings can be deleted.");
            _messages.Remove(message);
        }

        public void DeleteAllWarnings() => _messages.RemoveAll(m => m.GetSeverity() == FailureSeverity.Warning);
    }

    public partial class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }
        internal bool ClearAfterRollback { get; private set; }

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        /// <summary>
        /// The flag is only stored here: Transaction never reads it, whereas Revit uses it to
        /// decide whether failures are cleared after a rollback.
        /// </summary>
        public FailureHandlingOptions SetClearAfterRollback(bool clear) { ClearAfterRollback = clear; return this; }
        internal FailureHandlingOptions Copy() => (FailureHandlingOptions)MemberwiseClone();
    }

    public partial class Transaction : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private FailureHandlingOptions _options = new FailureHandlingOptions();

        public Transaction(Document document) : this(document, null) { }

        public Transaction(Document document, string name)
        {
            _doc = document ?? throw new ArgumentNullException(nameof(document));
            Name = name;
        }

        public string Name { get; private set; }

        public TransactionStatus Start()
        {
            if (string.IsNullOrEmpty(Name))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction needs a name to start.");
            if (_doc.OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is already open on the document.");
            _doc.OpenTransaction = this;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Start(string name) { Name = name; return Start(); }

        public TransactionStatus Commit()
        {
            RequireStarted();
            // No failures arise in the stand-in; the preprocessor still sees the (empty) list.
            _options.Preprocessor?.PreprocessFailures(new FailuresAccessor(Array.Empty<FailureMessageAccessor>()));
            _doc.OpenTransaction = null;
            _doc.IsModified = true;
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            RequireStarted();
            _doc.OpenTransaction = null;
            return _status = TransactionStatus.RolledBack;
        }

        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public TransactionStatus GetStatus() => _status;
        /// <summary>
        /// Always true in this stub, even after Dispose; Revit reports false once the object can no
        /// longer be used.
        /// </summary>
        public bool IsValidObject => true;

        public FailureHandlingOptions GetFailureHandlingOptions() => _options.Copy();
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options.Copy();

        private void RequireStarted()
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started or has already ended.");
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public partial class SubTransaction : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public SubTransaction(Document document) { _doc = document ?? throw new ArgumentNullException(nameof(document)); }

        public TransactionStatus Start()
        {
            if (!_doc.IsModifiable)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(TransactionStatus.Committed);
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public TransactionStatus GetStatus() => _status;

        private TransactionStatus End(TransactionStatus status)
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started or has already ended.");
            return _status = status;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public partial class TransactionGroup : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public TransactionGroup(Document document) : this(document, null) { }
        public TransactionGroup(Document document, string name) { _doc = document ?? throw new ArgumentNullException(nameof(document)); Name = name; }

        public string Name { get; private set; }
        public bool IsFailureHandlingForcedModal { get; set; }

        public TransactionStatus Start()
        {
            if (_doc.OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction group cannot start inside an open transaction.");
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Start(string name) { Name = name; return Start(); }
        public TransactionStatus Commit() => End(TransactionStatus.Committed);
        /// <summary>
        /// Ends the group exactly as Commit does here; Revit also merges the group's transactions
        /// into a single undo step.
        /// </summary>
        public TransactionStatus Assimilate() => End(TransactionStatus.Committed);
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public TransactionStatus GetStatus() => _status;

        private TransactionStatus End(TransactionStatus status)
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has not been started or has already ended.");
            if (_doc.OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is still open inside the group.");
            return _status = status;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started && _doc.OpenTransaction == null) RollBack();
        }
    }
}
