/*
 * One compound-structure layer as MaterialVolumes.MaterialLayers fills it.
 */
using App.Resources;
using Autodesk.Revit.DB;
using MelmeBex.Models.Metrados;

namespace Excavation
{
    /// <summary>
    /// Capa de un tipo compuesto con su material, clase, espesor y función.
    /// </summary>
    public sealed class MaterialLayer
    {
        public int Indice { get; set; }
        public ClaseMaterial Clase { get; set; }
        public string Material { get; set; } = StringTable.DecodedString195();
        /// <summary>
        /// Metres, converted from the layer width in internal units.
        /// </summary>
        public double EspesorM { get; set; }
        public MaterialFunctionAssignment Funcion { get; set; }
        public bool EsNucleo { get; set; }
        /// <summary>
        /// True only before the first core layer; layers after the core have both flags false.
        /// </summary>
        public bool LadoExterior { get; set; }
    }
}
