// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The host application as an add-in sees it at startup.</summary>
    public class ControlledApplication
    {
        public string VersionNumber { get; set; } = "2024";
        public string VersionName { get; set; } = "Autodesk Revit 2024";
        public LanguageType Language { get; set; } = LanguageType.English_USA;
        public event System.EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> DocumentChanged;
        public event System.EventHandler<Autodesk.Revit.DB.Events.DocumentSavedEventArgs> DocumentSaved;
        public event System.EventHandler<Autodesk.Revit.DB.Events.DocumentSavedAsEventArgs> DocumentSavedAs;
        public event System.EventHandler<Autodesk.Revit.DB.Events.DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;
        public event System.EventHandler<Autodesk.Revit.DB.Events.DocumentOpeningEventArgs> DocumentOpening;
        public event System.EventHandler<Autodesk.Revit.DB.Events.FailuresProcessingEventArgs> FailuresProcessing;
    }
}
