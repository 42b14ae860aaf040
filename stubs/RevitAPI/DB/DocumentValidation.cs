// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public static class DocumentValidation
    {
        /// <summary>Stand-in: nothing here depends on another element, so any element can be deleted.</summary>
        public static bool CanDeleteElement(Document document, ElementId elementId) => document.GetElement(elementId) != null;
    }
}
