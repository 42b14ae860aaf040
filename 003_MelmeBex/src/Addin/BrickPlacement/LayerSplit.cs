/*
 * Holds the results of splitting a surface into the parts above and below a reference, as volumes,
 * areas and pieces.
 */
using System.Collections.Generic;

namespace Addin.BrickPlacement
{
    public sealed class SurfacePiece
    {
        /// <summary>
        /// Stores the four arrays as given, without copying or checking that their lengths match.
        /// </summary>
        public SurfacePiece(double[] x, double[] y, double[] arriba, double[] abajo)
        {
            X = x;
            Y = y;
            Arriba = arriba;
            Abajo = abajo;
        }

        public double[] X { get; }
        public double[] Y { get; }
        public double[] Arriba { get; }
        public double[] Abajo { get; }
    }

    /// <summary>
    /// The lists are created empty and are read-only properties, so callers fill them instead of
    /// replacing them.
    /// </summary>
    public sealed class LayerSplit
    {
        public double Encima { get; set; }
        public double Debajo { get; set; }
        public double AreaEncima { get; set; }
        public double AreaDebajo { get; set; }
        public List<SurfacePiece> PiezasEncima { get; } = new List<SurfacePiece>();
        public List<SurfacePiece> PiezasDebajo { get; } = new List<SurfacePiece>();
    }
}
