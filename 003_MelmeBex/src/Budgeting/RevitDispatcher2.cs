/*
 * Queues work from any thread and runs it inside Revit's API context. RunOnRevitThread wraps each
 * job so its result or exception completes a task, adds it to the shared queue and raises the
 * external event. Revit later calls Execute, which empties that queue in order.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using App.Resources;
using Diagnostics2;

namespace Budgeting
{
    internal sealed class RevitDispatcher2 : IExternalEventHandler
    {
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly ExternalEvent _evento;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly ConcurrentQueue<Action<UIApplication>> _cola = new ConcurrentQueue<Action<UIApplication>>();

        public RevitDispatcher2()
        {
            _evento = ExternalEvent.Create(this);
        }

        public Task<T> RunOnRevitThread<T>(Func<UIApplication, T> trabajo)
        {
            // RunContinuationsAsynchronously keeps code awaiting this task from running inline on
            // Revit's thread in the middle of Execute's drain loop.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            _cola.Enqueue(app =>
            {
                try
                {
                    tcs.TrySetResult(trabajo(app));
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });
            // Raising again while a raise is still pending does no harm, because one Execute call
            // empties the whole queue. Two jobs queued before Revit is idle both run, first in
            // first out, in that single call.
            _evento.Raise();
            return tcs.Task;
        }

        public void Execute(UIApplication a)
        {
            while (_cola.TryDequeue(out var trabajo))
            {
                try
                {
                    trabajo(a);
                }
                catch (Exception ex)
                {
                    // A failure is logged and the loop goes on, so one bad job never leaves the
                    // jobs behind it stuck in the queue.
                    ErrorLogger.LogException(StringTable.GetString2396(), StringTable.GetString2405(), ex.Message, ex);
                }
            }
        }

        public string GetName() => StringTable.GetString2406();
    }
}
