/*
 * Keeps one process-wide registry that builds the document service and the topography service on
 * first request and caches them until the next Initialize call. Initialize must run before either
 * getter, or GetUIApp throws. The topography service is built on top of the document service, so
 * both share the same UIApplication.
 */
using System;
using Autodesk.Revit.UI;
using MelmeBex.Models.EVVILIN;
using Finishes;
using RevitServices;
using ViewTemplateDefaults;

namespace ContractDocuments;

/// <summary>
/// Registro de servicios para Revit.
/// Implementa Singleton para acceso centralizado.
/// </summary>
public sealed class ServiceHost
{
    /// <summary>
    /// Lazy defers construction to the first Instance read and, in its default mode, creates a
    /// single instance even under concurrent access.
    /// </summary>
    private static readonly Lazy<ServiceHost> _instancia =
        new(() => new ServiceHost());

    public static ServiceHost Instance => _instancia.Value;

    private UIApplication? _uiApp;
    private IRevitDocumentService? _revitService;
    private ITopographyService? _topoService;

    private ServiceHost() { }

    /// <summary>
    /// Inicializa los servicios con la aplicación de Revit.
    /// </summary>
    public void Initialize(UIApplication uiApp)
    {
        _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
        // Clearing the cached services makes the next getter calls rebuild them against the new
        // UIApplication.
        _revitService = null;
        _topoService = null;
        Logger.Information("ServiceRegistry inicializado para documento: " + (uiApp.ActiveUIDocument?.Document?.Title ?? "(ninguno)"));
    }

    /// <summary>
    /// Obtiene el servicio de documentos Revit.
    /// </summary>
    public IRevitDocumentService RevitDocument()
    {
        return _revitService ??= new RevitDocumentService(GetUIApp());
    }

    /// <summary>
    /// Obtiene el servicio de topografía.
    /// </summary>
    public ITopographyService TopographyService()
    {
        return _topoService ??= new TopographyQueryService(RevitDocument());
    }

    private UIApplication GetUIApp()
    {
        return _uiApp ?? throw new InvalidOperationException(
            "ServiceRegistry no ha sido inicializado. Llamar InicializarServicios() primero.");
    }
}
