/*
 * TaggingResult reports the elements tagged and those already tagged, whether no tag type was
 * loaded, and an error text.
 */
using Autodesk.Revit.DB;
using RalnoVan.VelteTec.Models;

namespace RalnoVan.VelteTec.Interfaces
{
    public class TaggingResult
    {
        public int Tagged { get; set; }
        public int YaEtiquetados { get; set; }
        public bool NoTagTypeLoaded { get; set; }
        public string Error { get; set; }
    }
}
