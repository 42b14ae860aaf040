/*
 * Sheet creation, as SheetService gives it.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RalnoVan.VelteTec.Interfaces
{
    public interface ISheetService
    {
        IList<Element> GetTitleBlockTypes(Document doc);
        /// <summary>
        /// Chooses the views for a sheet from the selection ids and the active view.
        /// </summary>
        VistasParaLamina Elegir(Document doc, ICollection<ElementId> seleccion, ElementId vistaActiva);
        /// <summary>
        /// Creates a sheet from a title block type and a list of view ids, and reports it as
        /// LaminaInfo.
        /// </summary>
        LaminaInfo CrearLamina(Document doc, ElementId titleBlockTypeId, IList<ElementId> viewIds);
    }
}
