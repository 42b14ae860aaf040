/*
 * Declares the holder of the current Revit document, UI document and application, set up through
 * Initialize from either external-command data or a UIApplication.
 */
using Autodesk.Revit.UI;
using Evvilin.Structural.Models.StructuralIntelligence;
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace Evvilin.Structural.Models.StructuralIntelligence
{
    public interface IRevitDocumentService
    {
        Document Document { get; }
        UIDocument UIDocument { get; }
        UIApplication UIApplication { get; }
        bool IsDocumentValid { get; }
        string NombreProyecto { get; }

        void Initialize(ExternalCommandData commandData);
        void Initialize(UIApplication uiApplication);
    }
}
