/*
 * Holds the extent found for an elevation: its centre on the plane, its three axes, its width,
 * height and depth in feet, the ids of the elements that produce it, its discipline and its
 * dominant category. The XYZ properties start null, the id list starts empty, the discipline
 * starts as Architectural and the category as an empty string. Each metre property multiplies the
 * matching foot value by 0.3048, so AnchoPies 10 gives AnchoM 3.048.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RalnoVan.VelteTec.Models
{
    /// <summary>
    /// Alcance detectado para un alzado.
    /// </summary>
    public class AlcanceAlzado
    {
        /// <summary>Centro del bounding box proyectado sobre el plano</summary>
        public XYZ Centro { get; set; }

        /// <summary>Eje X del alzado</summary>
        public XYZ EjeX { get; set; }

        /// <summary>Eje Y del alzado</summary>
        public XYZ EjeY { get; set; }

        /// <summary>Eje Z del alzado</summary>
        public XYZ EjeZ { get; set; }

        /// <summary>Ancho proyectado del bounding box (ft)</summary>
        public double AnchoPies { get; set; }

        /// <summary>Alto del bounding box (ft)</summary>
        public double AltoPies { get; set; }

        /// <summary>Fondo del bounding box (ft)</summary>
        public double FondoPies { get; set; }

        /// <summary>IDs de elementos que generan el alcance</summary>
        public IList<ElementId> Elementos { get; set; } = new List<ElementId>();

        /// <summary>Disciplina de la vista</summary>
        public ViewDiscipline Disciplina { get; set; } = ViewDiscipline.Architectural;

        /// <summary>Categoría dominante detectada</summary>
        public string CategoriaDominante { get; set; } = string.Empty;

        /// <summary>
        /// Elementos can be set, so it may become null despite its initial value. This property is
        /// false for both a null list and an empty one.
        /// </summary>
        public bool HayElementos => Elementos != null && Elementos.Count > 0;

        /// <summary>Ancho en metros</summary>
        public double AnchoM => AnchoPies * 0.3048;
        /// <summary>Alto en metros</summary>
        public double AltoM => AltoPies * 0.3048;
        /// <summary>Fondo en metros</summary>
        public double FondoM => FondoPies * 0.3048;
    }
}
