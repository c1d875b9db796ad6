/*
 * Revit external event handler that runs queued requests from the mosaic windows inside Revit's
 * API context. Request and RequestDelete overwrite one pending slot under a lock, so only the
 * latest request survives until Revit calls Execute. Execute takes and clears that slot, then
 * checks that the active document matches the one captured at construction and that the view is
 * supported. It then either deletes the managed text notes or synchronizes them and refreshes the
 * scale window. Results and errors go to the windows set through SetWindow and SetScaleWindow, and
 * the busy state is cleared on every exit from Execute.
 */
namespace DirectShapeResultText
{
    using System;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;

    internal sealed class ReinforcementTextExternalEventHandler : IExternalEventHandler
    {
        private enum ReinforcementTextRequestKind
        {
            Synchronize,
            Delete
        }

        /// <summary>
        /// Immutable, so a request taken from the slot cannot change while it runs. A delete
        /// request carries null selection and type.
        /// </summary>
        private sealed class ReinforcementTextRequest
        {
            public ReinforcementTextRequest(
                ReinforcementTextRequestKind kind,
                LiraMosaicSelection selection,
                ElementId textTypeId)
            {
                Kind = kind;
                Selection = selection;
                TextTypeId = textTypeId;
            }

            public ReinforcementTextRequestKind Kind { get; }
            public LiraMosaicSelection Selection { get; }
            public ElementId TextTypeId { get; }
        }

        /// <summary>
        /// Fixed at construction together with its snapshot, so the snapshot keeps the path and
        /// title even if this reference later becomes invalid.
        /// </summary>
        private readonly Document _document;
        private readonly ReinforcementTextDiagnostics.DocumentSnapshot _documentAtWindowOpen;
        /// <summary>
        /// Guarded by _sync, since windows write it while Revit reads it in Execute.
        /// </summary>
        private ReinforcementTextRequest _pendingRequest;
        /// <summary>
        /// Both windows may be null; every use goes through null-conditional calls, so output for a
        /// missing window is dropped.
        /// </summary>
        private ReinforcementValueWindow _window;
        private ResultScaleWindow _scaleWindow;
        private readonly object _sync = new object();

        public ReinforcementTextExternalEventHandler(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _documentAtWindowOpen = ReinforcementTextDiagnostics.CaptureDocument(document);
        }
        public void SetWindow(ReinforcementValueWindow window)
        {
            _window = window;
        }
        public void SetScaleWindow(ResultScaleWindow window)
        {
            _scaleWindow = window;
        }
        /// <summary>
        /// Replaces any earlier pending request. textType must not be null, because its Id is read
        /// here.
        /// </summary>
        public void Request(LiraMosaicSelection selection, TextNoteTypeOption textType)
        {
            lock (_sync)
            {
                _pendingRequest = new ReinforcementTextRequest(
                    ReinforcementTextRequestKind.Synchronize,
                    selection,
                    textType.Id);
            }
        }

        public void RequestDelete()
        {
            lock (_sync)
            {
                _pendingRequest = new ReinforcementTextRequest(
                    ReinforcementTextRequestKind.Delete,
                    null,
                    null);
            }
        }

        public void Execute(UIApplication application)
        {
            ReinforcementTextRequest request;
            lock (_sync)
            {
                // Taking and clearing the request under the lock means a request made during
                // execution is kept for the next raise.
                request = _pendingRequest;
                _pendingRequest = null;
            }

            // The event fired with nothing pending, for instance after an earlier Execute consumed
            // the request, so only the busy state is reset.
            if (request == null)
            {
                SetBusy(false);
                return;
            }

            try
            {
                Document document = application?.ActiveUIDocument?.Document;
                // On mismatch the diagnostic is logged and shown, and the document is left
                // untouched.
                if (!ReinforcementTextDiagnostics.IsSameDocument(_documentAtWindowOpen, _document, document))
                {
                    string diagnostic = ReinforcementTextDiagnostics.BuildDocumentMismatchDiagnostic(
                        application,
                        _documentAtWindowOpen,
                        _document,
                        document);
                    string logPath = ReinforcementTextDiagnostics.TryAppendToLog(diagnostic);
                    ShowError(
                        "Активируйте документ, для которого открыта «Мозаика результатов».\n\nДиагностика:\n"
                        + diagnostic
                        + "\n\nЖурнал: " + logPath);
                    return;
                }

                // The document is not null here, because IsSameDocument returns false when no
                // active document exists.
                View view = document.ActiveView;
                if (!CreateReinforcementTextNotesCommand.IsSupportedView(view))
                {
                    ShowError("Команда работает только на планах и разрезах. Активируйте подходящий вид и повторите запуск.");
                    return;
                }

                var service = new ReinforcementTextNoteService(document, view);
                // The deletion count goes to the main window; the scale window is not refreshed on
                // delete.
                if (request.Kind == ReinforcementTextRequestKind.Delete)
                {
                    int deletedCount = service.DeleteManagedTextNotes();
                    _window?.ShowDeletionReport(deletedCount);
                    return;
                }

                ReinforcementTextNoteReport report = service.Synchronize(request.Selection, request.TextTypeId);
                // Values are collected after Synchronize, from the same document, view and
                // selection.
                _scaleWindow?.UpdateScale(
                    request.Selection,
                    LiraResultStorageReader.CollectVisibleValues(document, view, request.Selection));
                ShowReport(report);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Пользователь отменил транзакцию; состояние документа возвращено Revit, повторная ошибка не нужна.
            }
            catch (Exception exception)
            {
                // Only the message text is shown, with no stack trace.
                ShowError("Не удалось сформировать мозаику результатов: " + exception.Message);
            }
            finally
            {
                // Runs after the early returns too, so the window never stays busy.
                SetBusy(false);
            }
        }

        public string GetName()
        {
            return "DirectShape result mosaic request";
        }

        private void SetBusy(bool isBusy)
        {
            _window?.SetExecutionBusy(isBusy);
        }

        private void ShowError(string message)
        {
            _window?.ShowExecutionError(message);
        }

        private void ShowReport(ReinforcementTextNoteReport report)
        {
            _window?.ShowExecutionReport(report);
        }
    }
}
