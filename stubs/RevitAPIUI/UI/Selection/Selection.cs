// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>The current selection; picking is the user's work in the host, so the stand-in's pick is cancelled.</summary>
    public class Selection
    {
        private List<ElementId> _ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => new List<ElementId>(_ids);
        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = new List<ElementId>(elementIds);
        public Reference PickObject(ObjectType objectType, string statusPrompt) =>
            throw new Autodesk.Revit.Exceptions.OperationCanceledException();
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
            throw new Autodesk.Revit.Exceptions.OperationCanceledException();
        public PickedBox PickBox(PickBoxStyle style, string statusPrompt) =>
            throw new Autodesk.Revit.Exceptions.OperationCanceledException();
        public XYZ PickPoint(string statusPrompt) =>
            throw new Autodesk.Revit.Exceptions.OperationCanceledException();
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
            throw new Autodesk.Revit.Exceptions.OperationCanceledException();
        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) =>
            throw new Autodesk.Revit.Exceptions.OperationCanceledException();
    }
}
