/*
 * Lets any thread hand work to code that must run inside the Revit API context. Callers queue
 * actions and each call raises the external event. Revit later calls Execute on its main thread,
 * which runs every queued action.
 */
using System;
using System.Collections.Concurrent;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.expCAD;
using Diagnostics2;

namespace MelmeBex.Services.expCAD;

/// <summary>
/// Puente único para ejecutar operaciones en el contexto de la API de Revit
/// (<c>IExternalEventHandler</c>). Las acciones se encolan y se ejecutan al dispararse el evento externo.
/// </summary>
public sealed class RevitApiDispatcher : IExternalEventHandler, IDisposable
{
    private readonly ConcurrentQueue<Action<UIApplication>> _cola = new();
    private readonly ExternalEvent _evento;
    private bool _disposed;

    public RevitApiDispatcher()
    {
        _evento = ExternalEvent.Create(this);
    }

    /// <summary>
    /// Null actions, and any action queued after Dispose, are dropped without notice.
    /// </summary>
    public void Enqueue(Action<UIApplication> accion)
    {
        if (_disposed || accion == null) return;
        _cola.Enqueue(accion);
        _evento.Raise();
    }

    public void Execute(UIApplication app)
    {
        // The loop drains until the queue is empty, so actions queued while it runs are also
        // executed now. Each action has its own try, so one failure is logged and the rest still
        // run.
        while (_cola.TryDequeue(out var a))
        {
            try { a(app); }
            catch (Exception ex) { ExpCADLogger.Error("RevitApiDispatcher", "Error ejecutando operación en contexto de API", ex); }
        }
    }

    public string GetName() => "expCAD · Revit API Dispatcher";

    /// <summary>
    /// Calling this twice is harmless: the flag stops a second event disposal, and it also makes
    /// Enqueue ignore later work.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _evento.Dispose(); } catch (Exception ex) { ErrorLogger.LogException("expCAD", "RevitApiDispatcher.Dispose", ex); }
    }
}
