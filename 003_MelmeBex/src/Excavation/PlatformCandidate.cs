/*
 * Holds what is known about one element considered for an excavation platform: the document it
 * lives in, an optional transform and link name, its group, plan bounds, elevations and flags, and
 * properties that derive its classification from them.
 */
namespace Excavation
{
    public sealed class PlatformCandidate
    {
        public Autodesk.Revit.DB.ElementId Id { get; set; } = Autodesk.Revit.DB.ElementId.InvalidElementId;
        public Autodesk.Revit.DB.Document Documento { get; set; } = null!;
        public Autodesk.Revit.DB.Transform? Transformacion { get; set; }
        public string? Vinculo { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
        public RouteGroup Grupo { get; set; }

        /// <summary>
        /// True only for the Estructura or Vias groups when SoloCorte is false; PideZanja covers
        /// every other non-SoloCorte case, so at most one of the two holds.
        /// </summary>
        public bool EsPlataforma =>
            (Grupo == RouteGroup.Estructura || Grupo == RouteGroup.Vias) && !SoloCorte;
        public bool SoloCorte { get; set; }

        public bool PideZanja => !EsPlataforma && !SoloCorte;

        public bool Sugerida { get; set; }

        public bool Toca { get; set; }

        /// <summary>
        /// Starts at positive infinity until a value is set.
        /// </summary>
        public double Separacion { get; set; } = double.PositiveInfinity;

        public double CotaInferior { get; set; }

        public double CotaSuperior { get; set; }

        public double TechoNatural { get; set; } = double.NaN;

        public double MinX { get; set; }

        public double MinY { get; set; }

        public double MaxX { get; set; }

        public double MaxY { get; set; }

        /// <summary>
        /// Looked up in Documento on every access; null while Id is still InvalidElementId or
        /// absent from that document.
        /// </summary>
        public Autodesk.Revit.DB.Element? Elemento => Documento.GetElement(Id);

        public override string ToString() => Nombre;
    }
}
