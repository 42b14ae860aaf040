/*
 * Stores one cell of the face mesh as its U/V bounding box, a flag telling whether it is a plain
 * rectangle, and the outline used for clipping. ToString prints both ranges to three decimals and
 * appends " T" to non-rectangular cells.
 */
namespace MelmeBex.Models.EncofraMetal
{
    using System.Collections.Generic;

    /// <summary>Celda de la malla refinada de la cara.</summary>
    public sealed class Celda
    {
        public double MinU { get; set; }
        public double MaxU { get; set; }
        public double MinV { get; set; }
        public double MaxV { get; set; }
        public bool Rectangular { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is non-null unless it is set to null.
        /// </summary>
        public List<Point2D> Contorno { get; set; } = new List<Point2D>();

        public double Ancho  => MaxU - MinU;
        public double Alto   => MaxV - MinV;
        public override string ToString()
            => $"[{MinU:0.###},{MaxU:0.###}]x[{MinV:0.###},{MaxV:0.###}]"
             + (Rectangular ? string.Empty : " T");
    }
}
