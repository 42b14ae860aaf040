/*
 * Bridge from a modeless window to Revit's API context: Pedir queues named work and raises one
 * external event; when Revit runs it, every queued piece runs in order with the UIApplication.
 * A piece that throws is reported through TrabajoFallido and does not stop the others.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace RalnoVan.UI.Views;

/// <summary>Cola de trabajos para ejecutar dentro del contexto de la API de Revit.</summary>
public sealed class PuenteRevit : IExternalEventHandler, IDisposable
{
    private readonly Queue<(string Nombre, Action<UIApplication> Trabajo)> _cola = new();
    private ExternalEvent? _evento;

    public event EventHandler<Exception>? TrabajoFallido;

    private PuenteRevit() { }

    /// <summary>Crea el puente y su evento externo (debe llamarse en contexto de Revit o de su UI).</summary>
    public static PuenteRevit Crear()
    {
        var puente = new PuenteRevit();
        puente._evento = ExternalEvent.Create(puente);
        return puente;
    }

    public void Pedir(string nombre, Action<UIApplication> trabajo)
    {
        if (_evento == null) return;
        lock (_cola) _cola.Enqueue((nombre, trabajo));
        _evento.Raise();
    }

    public void Execute(UIApplication app)
    {
        while (true)
        {
            (string Nombre, Action<UIApplication> Trabajo) pieza;
            lock (_cola)
            {
                if (_cola.Count == 0) return;
                pieza = _cola.Dequeue();
            }
            try
            {
                pieza.Trabajo(app);
            }
            catch (Exception ex)
            {
                RalnoVan.Helpers.Log.Debug("PuenteRevit " + pieza.Nombre + ": " + ex.Message);
                TrabajoFallido?.Invoke(this, ex);
            }
        }
    }

    public string GetName() => "RalnoVan.PuenteRevit";

    public void Dispose()
    {
        lock (_cola) _cola.Clear();
        _evento?.Dispose();
        _evento = null;
    }
}
