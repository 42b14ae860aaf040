/*
 * Describes one detected topography surface: its Revit id and element, name, kind, bounding box,
 * point count, and minimum and maximum elevation in feet, with metre conversions derived from the
 * feet values.
 */
using Autodesk.Revit.DB;

namespace MelmeBex.Models.EVVILIN
{
    /// <summary>
    /// Información de una superficie topográfica detectada en el modelo.
    /// </summary>
    public sealed class TopografiaInfo
    {
        /// <summary>
        /// Starts as InvalidElementId, so an unset surface can be told apart from a real element.
        /// </summary>
        private ElementId elementId = ElementId.InvalidElementId;
        public ElementId ElementId { get => elementId; set => elementId = value; }

        private string nombre = string.Empty;
        public string Nombre { get => nombre; set => nombre = value; }

        private TipoSuperficieTopografica tipo;
        public TipoSuperficieTopografica Tipo { get => tipo; set => tipo = value; }

        private Element elementoRevit = null;
        public Element ElementoRevit { get => elementoRevit; set => elementoRevit = value; }

        private BoundingBoxXYZ boundingBox;
        /// <summary>
        /// The box may stay null when none was assigned.
        /// </summary>
        public BoundingBoxXYZ? BoundingBox { get => boundingBox; set => boundingBox = value; }

        private int cantidadPuntos;
        public int CantidadPuntos { get => cantidadPuntos; set => cantidadPuntos = value; }

        private double elevacionMinimaFt;
        public double ElevacionMinimaFt { get => elevacionMinimaFt; set => elevacionMinimaFt = value; }

        private double elevacionMaximaFt;
        public double ElevacionMaximaFt { get => elevacionMaximaFt; set => elevacionMaximaFt = value; }

        /// <summary>
        /// Metres are derived from feet at 0.3048 per foot, so 100 ft gives 30.48 m. Only the feet
        /// values are stored.
        /// </summary>
        public double ElevacionMinimaM => ElevacionMinimaFt * 0.3048;
        public double ElevacionMaximaM => ElevacionMaximaFt * 0.3048;

        /// <summary>
        /// Lists and combo boxes that display this object show its name.
        /// </summary>
        public override string ToString() => this.Nombre;
    }
}
