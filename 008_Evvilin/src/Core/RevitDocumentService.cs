/*
 * Holds the Revit application, its active UI document and that document, captured once by
 * Initialize and read by other services. Until Initialize succeeds, the three accessors throw
 * InvalidOperationException, while IsDocumentValid and NombreProyecto return false or a fallback
 * title instead.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Resources;
using Evvilin.Structural.Models.StructuralIntelligence;

namespace Core;

public sealed class RevitDocumentService : IRevitDocumentService
{
    private Document? _document;
    private UIDocument? _uiDocument;
    private UIApplication? _uiApplication;

    public Document Document => _document ?? throw new InvalidOperationException(ResourceStrings.GetString449());
    public UIDocument UIDocument => _uiDocument ?? throw new InvalidOperationException(ResourceStrings.GetString450());
    public UIApplication UIApplication => _uiApplication ?? throw new InvalidOperationException(ResourceStrings.GetString451());
    /// <summary>
    /// Also false after the captured document has been closed or invalidated, even though the field
    /// is still set.
    /// </summary>
    public bool IsDocumentValid => _document != null && _document.IsValidObject;
    public string NombreProyecto => _document?.Title ?? ResourceStrings.GetString452();

    public void Initialize(ExternalCommandData commandData)
    {
        if (commandData == null) throw new ArgumentNullException(ResourceStrings.GetString453());
        // Both entry points end in the UIApplication overload.
        Initialize(commandData.Application);
    }

    public void Initialize(UIApplication uiApp)
    {
        if (uiApp == null) throw new ArgumentNullException(ResourceStrings.GetString454());
        _uiApplication = uiApp;
        // Fields are assigned before the null check, so a failed call still leaves the
        // application, and any UI document, replaced.
        _uiDocument = _uiApplication.ActiveUIDocument;
        _document = _uiDocument?.Document;

        // No active document is an error: it is logged and then thrown.
        if (_document == null)
        {
            FileLogger.WriteError(ResourceStrings.GetString455());
            throw new InvalidOperationException(ResourceStrings.GetString455());
        }

        FileLogger.WriteInfo(ResourceStrings.GetString456() + _document.Title + ResourceStrings.GetString257());
    }
}
