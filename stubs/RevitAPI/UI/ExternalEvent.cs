// Замена Revit API (хост недоступен): ExternalEvent — Raise сразу выполняет обработчик с запущенным UIApplication
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2 }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>
    /// Raise выполняет обработчик сразу с RunningApplication (его задаёт хост). Нет приложения — Denied.
    /// Raise изнутри обработчика ставится в очередь и выполняется после текущего. Исключение обработчика, как в Revit,
    /// не выходит наружу: оно пишется в консоль.
    /// </summary>
    public partial class ExternalEvent : IDisposable
    {
        /// <summary>Запущенное приложение, с которым выполняются обработчики (сторона хоста).</summary>
        public static UIApplication RunningApplication { get; set; }

        private static readonly Queue<ExternalEvent> Pending = new Queue<ExternalEvent>();
        private static bool _running;

        private readonly IExternalEventHandler _handler;
        private bool _disposed;
        private bool _pending;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            if (handler == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(handler));
            return new ExternalEvent(handler);
        }

        public ExternalEventRequest Raise()
        {
            if (_disposed || RunningApplication == null) return ExternalEventRequest.Denied;
            if (_pending) return ExternalEventRequest.Pending;
            _pending = true;
            Pending.Enqueue(this);
            if (_running) return ExternalEventRequest.Accepted;
            _running = true;
            try
            {
                // Unlike Revit, which runs Execute later when idle, handlers run here before Raise
                // returns, so code after Raise already sees their changes.
                while (Pending.Count > 0)
                {
                    var e = Pending.Dequeue();
                    e._pending = false;
                    try
                    {
                        e._handler.Execute(RunningApplication);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[ExternalEvent] " + e._handler.GetName() + ": " + ex);
                    }
                }
            }
            finally
            {
                _running = false;
            }
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() { _disposed = true; }
    }
}
