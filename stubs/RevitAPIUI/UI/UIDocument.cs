// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; } = new Autodesk.Revit.UI.Selection.Selection();
        public void RefreshActiveView() { }
        public void RequestViewChange(View view) { ActiveView = view; }
        public View ActiveView { get; set; }
        public UIApplication Application { get; set; }

        /// <summary>Brings the elements into view; there is no view here.</summary>
        public void ShowElements(ICollection<ElementId> elementIds) { }
        public void ShowElements(ElementId elementId) { }

        /// <summary>The open view windows; the host draws none here.</summary>
        public IList<UIView> GetOpenUIViews() => new List<UIView>();
    }
}
