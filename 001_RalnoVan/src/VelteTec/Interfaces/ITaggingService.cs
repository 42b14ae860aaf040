/*
 * Tagging of the elements visible in a view, as TaggingService gives it.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RalnoVan.VelteTec.Models;

namespace RalnoVan.VelteTec.Interfaces
{
    public interface ITaggingService
    {
        bool VistaAdmite(View view);
        IList<TagCategoryOption> Analizar(Document doc, View view);
        TaggingResult TagVisibleElements(Document doc, View view, TagCategoryOption option);
    }
}
