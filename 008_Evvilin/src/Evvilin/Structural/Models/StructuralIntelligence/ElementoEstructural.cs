/*
 * Snapshot of one structural element from the model: identity, names, level, material and
 * category. Geometry is kept in feet, Revit's internal unit, and the metric and centre values are
 * derived on every read.
 */
using Autodesk.Revit.DB;

namespace Evvilin.Structural.Models.StructuralIntelligence
{
    /// <summary>
    /// Elemento estructural con metadatos del modelo
    /// </summary>
    public sealed class ElementoEstructural
    {
        public long ElementoId { get; set; }

        /// <summary>
        /// Holds the invalid id until a real one is assigned.
        /// </summary>
        public ElementId RevitElementId { get; set; } = ElementId.InvalidElementId;

        public string Nombre { get; set; } = string.Empty;

        public string Familia { get; set; } = string.Empty;

        public string Tipo { get; set; } = string.Empty;

        public string? Nivel { get; set; }

        public string? Mark { get; set; }

        public string? Material { get; set; }

        public string Categoria { get; set; } = string.Empty;

        /// <summary>
        /// Declared non-null but starts as null, so it must be assigned before anything reads it.
        /// </summary>
        public Element ElementoRevit { get; set; } = null!;

        // Propiedades geométricas en pies (unidad interna Revit)
        public BoundingBoxXYZ? BoundingBox { get; set; }

        public CategoriaEstructural CategoriaEnum { get; set; } = CategoriaEstructural.Desconocido;

        public double AnchoFt { get; set; }
        public double LargoFt { get; set; }
        public double AltoFt { get; set; }

        // Conversiones a metros (factor 0.3048 m/ft)
        public double AnchoM => AnchoFt * SIConstants.PiesAMetros;
        /// <summary>
        /// For example, LargoFt 10 gives 3.048 m.
        /// </summary>
        public double LargoM => LargoFt * SIConstants.PiesAMetros;
        public double AltoM => AltoFt * SIConstants.PiesAMetros;

        public XYZ? PuntoInicio { get; set; }
        public XYZ? PuntoFin { get; set; }
        /// <summary>
        /// Midpoint of the box corners, built as a new point on each read; it is null when no box
        /// is set.
        /// </summary>
        public XYZ? CentroGeometrico => BoundingBox != null
            ? new XYZ(
                (BoundingBox.Min.X + BoundingBox.Max.X) / 2.0,
                (BoundingBox.Min.Y + BoundingBox.Max.Y) / 2.0,
                (BoundingBox.Min.Z + BoundingBox.Max.Z) / 2.0)
            : null;

        /// <summary>
        /// Falls back to 0 when there is no box, which reads the same as an element at elevation
        /// zero.
        /// </summary>
        public double ElevacionInferiorFt => BoundingBox?.Min.Z ?? 0;

        public override string ToString()
        {
            // A null level prints as "Sin nivel".
            return $"{Nombre} — {Familia} ({Nivel ?? "Sin nivel"})";
        }
    }
}
