// Stand-in for the Revit API (the host program): external events. Raising one queues its handler;
// Revit runs queued handlers when it is idle, which a test brings about with RunPending.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public class ExternalEvent : IDisposable
    {
        private static readonly Queue<ExternalEvent> Raised = new Queue<ExternalEvent>();
        private readonly IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public bool IsPending => Raised.Contains(this);

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            if (IsPending)
                return ExternalEventRequest.Pending;
            Raised.Enqueue(this);
            return ExternalEventRequest.Accepted;
        }

        /// <summary>Stand-in: Revit is idle and runs the handlers of the raised events; returns how many ran.</summary>
        public static int RunPending(UIApplication application)
        {
            var ran = 0;
            while (Raised.Count > 0)
            {
                Raised.Dequeue()._handler.Execute(application);
                ran++;
            }

            return ran;
        }

        public void Dispose() { }
    }
}
