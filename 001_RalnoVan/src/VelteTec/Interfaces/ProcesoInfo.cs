/*
 * Result records RecorteInfo, DetalleInfo and AcotadoInfo default Resultado to Error, so an
 * outcome stays Error unless set. They add counts, a margin, a scale or view, and a Detalle text.
 */
using Autodesk.Revit.DB;

namespace RalnoVan.VelteTec.Interfaces
{
    public class RecorteInfo { public ResultadoRecorte Resultado { get; set; } = ResultadoRecorte.Error; public int Elementos { get; set; } public double MargenM { get; set; } public string Detalle { get; set; } }
    public class DetalleInfo { public ResultadoDetalle Resultado { get; set; } = ResultadoDetalle.Error; public View Vista { get; set; } public int Escala { get; set; } public string Detalle { get; set; } }
    public class AcotadoInfo { public ResultadoAcotado Resultado { get; set; } = ResultadoAcotado.Error; public int Creadas { get; set; } public int Existentes { get; set; } public bool Niveles { get; set; } public string Detalle { get; set; } }
}
