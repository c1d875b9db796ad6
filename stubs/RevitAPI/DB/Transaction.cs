// Замена Revit API (хост недоступен): Transaction, SubTransaction, TransactionGroup — откат по снимку документа
using System;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }

    public partial class Transaction : IDisposable
    {
        private readonly Document _document;
        private string _name;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private Document.DocumentSnapshot _snapshot;
        private FailureHandlingOptions _failureOptions = new FailureHandlingOptions();

        public Transaction(Document document) : this(document, string.Empty) { }

        public Transaction(Document document, string name)
        {
            _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            _name = name ?? string.Empty;
        }

        public bool IsValidObject => true;
        public string GetName() => _name;
        public void SetName(string name) { _name = name ?? string.Empty; }
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public FailureHandlingOptions GetFailureHandlingOptions() => _failureOptions;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) { _failureOptions = options ?? new FailureHandlingOptions(); }

        public TransactionStatus Start(string name) { _name = name ?? string.Empty; return Start(); }

        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            if (_document._activeTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Starting a new transaction is not permitted. It could be because another transaction already started and has not been completed yet.");
            if (string.IsNullOrEmpty(_name))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction must have a name.");
            _snapshot = _document.TakeSnapshot();
            _document._activeTransaction = this;
            _status = TransactionStatus.Started;
            return _status;
        }

        public TransactionStatus Commit()
        {
            EnsureStarted();
            if (_document._subTransactions.Count > 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has an open sub-transaction.");
            _document._activeTransaction = null;
            _snapshot = null;
            _status = TransactionStatus.Committed;
            return _status;
        }

        public TransactionStatus RollBack()
        {
            EnsureStarted();
            _document._subTransactions.Clear();
            _snapshot.Restore();
            _document._activeTransaction = null;
            _snapshot = null;
            _status = TransactionStatus.RolledBack;
            return _status;
        }

        public TransactionStatus RollBack(FailureHandlingOptions options) => RollBack();
        public TransactionStatus Commit(FailureHandlingOptions options) => Commit();

        private void EnsureStarted()
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started yet (or has already been finished).");
        }

        /// <summary>Незавершённая транзакция откатывается (как в Revit).</summary>
        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public partial class SubTransaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private Document.DocumentSnapshot _snapshot;

        public SubTransaction(Document document)
        {
            _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
        }

        public bool IsValidObject => true;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has already been started.");
            if (_document._activeTransaction == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction can only be started inside an open transaction.");
            _snapshot = _document.TakeSnapshot();
            _document._subTransactions.Push(this);
            _status = TransactionStatus.Started;
            return _status;
        }

        public TransactionStatus Commit()
        {
            EnsureTop();
            _document._subTransactions.Pop();
            _snapshot = null;
            _status = TransactionStatus.Committed;
            return _status;
        }

        public TransactionStatus RollBack()
        {
            EnsureTop();
            _document._subTransactions.Pop();
            _snapshot.Restore();
            _snapshot = null;
            _status = TransactionStatus.RolledBack;
            return _status;
        }

        private void EnsureTop()
        {
            if (_status != TransactionStatus.Started || _document._subTransactions.Count == 0 || _document._subTransactions.Peek() != this)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction is not the innermost started sub-transaction.");
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started && _document._subTransactions.Count > 0 && _document._subTransactions.Peek() == this) RollBack();
        }
    }

    public partial class TransactionGroup : IDisposable
    {
        private readonly Document _document;
        private string _name;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private Document.DocumentSnapshot _snapshot;

        public TransactionGroup(Document document) : this(document, string.Empty) { }

        public TransactionGroup(Document document, string name)
        {
            _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            _name = name ?? string.Empty;
        }

        public bool IsValidObject => true;
        public bool IsFailureHandlingForcedModal { get; set; }
        public string GetName() => _name;
        public void SetName(string name) { _name = name ?? string.Empty; }
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public TransactionStatus Start(string name) { _name = name ?? string.Empty; return Start(); }

        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has already been started.");
            if (_document._activeTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction group cannot be started inside an open transaction.");
            _snapshot = _document.TakeSnapshot();
            _document._transactionGroups.Push(this);
            _status = TransactionStatus.Started;
            return _status;
        }

        public TransactionStatus Assimilate() => Finish(false, TransactionStatus.Committed);
        public TransactionStatus Commit() => Finish(false, TransactionStatus.Committed);
        public TransactionStatus RollBack() => Finish(true, TransactionStatus.RolledBack);

        private TransactionStatus Finish(bool rollBack, TransactionStatus status)
        {
            if (_status != TransactionStatus.Started || _document._transactionGroups.Count == 0 || _document._transactionGroups.Peek() != this)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has not been started or is not the innermost group.");
            if (_document._activeTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has an open transaction.");
            _document._transactionGroups.Pop();
            if (rollBack) _snapshot.Restore();
            _snapshot = null;
            _status = status;
            return _status;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started && _document._activeTransaction == null &&
                _document._transactionGroups.Count > 0 && _document._transactionGroups.Peek() == this) RollBack();
        }
    }

    /// <summary>Настройки обработки предупреждений транзакции (здесь предупреждений не бывает).</summary>
    public partial class FailureHandlingOptions
    {
        internal FailureHandlingOptions() { }
        public bool GetClearAfterRollback() => ClearAfterRollback;
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) { ClearAfterRollback = clearAfterRollback; return this; }
        public bool GetDelayedMiniWarnings() => DelayedMiniWarnings;
        public FailureHandlingOptions SetDelayedMiniWarnings(bool delayed) { DelayedMiniWarnings = delayed; return this; }
        public bool GetForcedModalHandling() => ForcedModalHandling;
        public FailureHandlingOptions SetForcedModalHandling(bool forced) { ForcedModalHandling = forced; return this; }
        private bool ClearAfterRollback { get; set; }
        private bool DelayedMiniWarnings { get; set; }
        private bool ForcedModalHandling { get; set; } = true;
    }
}
