/*
 * Wraps a UIApplication and looks up the active document each time a property is read, so callers
 * get whatever document is active at that moment rather than one captured at construction.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Models.EVVILIN;

namespace RevitServices;

/// <summary>
/// Adapta el Document actual de Revit a la abstraccion del modulo.
/// </summary>
public sealed class RevitDocumentService : IRevitDocumentService
{
    /// <summary>
    /// This is the only state kept. Document and UIDocument are resolved from it on every read and
    /// throw InvalidOperationException when no document is open.
    /// </summary>
    private readonly UIApplication _uiApp;

    /// <summary>
    /// Inicializa el adaptador con la aplicación Revit.
    /// </summary>
    public RevitDocumentService(UIApplication uiApp)
    {
        _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
    }

    /// <summary>
    /// Documento de Revit activo.
    /// </summary>
    public Document Document => UIDocument.Document;

    /// <summary>
    /// Documento de UI activo.
    /// </summary>
    public UIDocument UIDocument => _uiApp.ActiveUIDocument ?? throw new InvalidOperationException("No hay documento activo en Revit.");

    /// <summary>
    /// Aplicación Revit.
    /// </summary>
    public UIApplication UIApplication => _uiApp;
}
