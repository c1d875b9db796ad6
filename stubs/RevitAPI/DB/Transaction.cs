// Замена Revit API (хост недоступен): Transaction, SubTransaction, TransactionGroup — откат по снимку документа
using System;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Error = 5, Proceed = 6 }

    public partial class Transaction : IDisposable
    {
        private readonly Document _document;
        private string _name;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private Document.DocumentSnapshot _snapshot;

        public Transaction(Document document, string name)
        {
            _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            _name = name ?? string.Empty;
        }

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

        /// <summary>
        /// This stub always ends as Committed. In Revit, Commit also runs regeneration and failure
        /// handling, and can return RolledBack when failures cancel the changes.
        /// </summary>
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
}
