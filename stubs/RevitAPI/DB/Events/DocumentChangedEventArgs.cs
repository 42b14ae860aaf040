// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Events
{
    /// <summary>
    /// Callers fill the change lists here, unlike Revit; filtered getters look each id up in
    /// Document, giving the filter null if Document is null.
    /// </summary>
    public class DocumentChangedEventArgs : System.EventArgs
    {
        public Document Document { get; set; }
        public System.Collections.Generic.List<ElementId> Modified { get; } = new System.Collections.Generic.List<ElementId>();
        public System.Collections.Generic.List<ElementId> Deleted { get; } = new System.Collections.Generic.List<ElementId>();
        public Document GetDocument() => Document;
        public System.Collections.Generic.ICollection<ElementId> GetModifiedElementIds() => Modified;
        public System.Collections.Generic.ICollection<ElementId> GetDeletedElementIds() => Deleted;
        public System.Collections.Generic.List<ElementId> Added { get; } = new System.Collections.Generic.List<ElementId>();
        public System.Collections.Generic.ICollection<ElementId> GetAddedElementIds() => Added;
        public System.Collections.Generic.List<string> TransactionNames { get; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.IList<string> GetTransactionNames() => TransactionNames;
        public System.Collections.Generic.ICollection<ElementId> GetModifiedElementIds(ElementFilter filter) => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Modified, id => filter.PassesFilter(Document?.GetElement(id))));
        public System.Collections.Generic.ICollection<ElementId> GetAddedElementIds(ElementFilter filter) => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Added, id => filter.PassesFilter(Document?.GetElement(id))));
    }
}
