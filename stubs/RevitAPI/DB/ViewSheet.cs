// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ViewSheet : View
    {
        public string SheetNumber { get; set; } = string.Empty;
        public System.Collections.Generic.ISet<ElementId> GetAllPlacedViews() => new System.Collections.Generic.HashSet<ElementId>(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<Viewport>(Document.Elements), v => v.SheetId == Id), v => v.ViewId));
        public System.Collections.Generic.ICollection<ElementId> GetAllViewports() => new System.Collections.Generic.List<ElementId>(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<Viewport>(Document.Elements), v => v.SheetId == Id), v => v.Id));
        /// <summary>
        /// The title block type is ignored and no sheet number is given here; Revit places that
        /// title block and numbers the new sheet.
        /// </summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId) => document.Add(new ViewSheet { ViewType = ViewType.DrawingSheet });
        public bool IsPlaceholder { get; set; }
        private System.Collections.Generic.ICollection<ElementId> _additionalRevisions = new System.Collections.Generic.List<ElementId>();
        public System.Collections.Generic.ICollection<ElementId> GetAdditionalRevisionIds() => new System.Collections.Generic.List<ElementId>(_additionalRevisions);
        public void SetAdditionalRevisionIds(System.Collections.Generic.ICollection<ElementId> projectRevisionIds) => _additionalRevisions = new System.Collections.Generic.List<ElementId>(projectRevisionIds);
        /// <summary>Stand-in: no revision clouds here, so the sheet's revisions are its additional ones.</summary>
        public System.Collections.Generic.IList<ElementId> GetAllRevisionIds() => new System.Collections.Generic.List<ElementId>(_additionalRevisions);
    }
}
