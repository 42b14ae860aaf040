/*
 * Data carrier for a slab or wall of the 3D model, given as a list of vertices, a thickness, a
 * section and a material.
 */
using System;

namespace Evvilin.Bridge
{
    /// <summary>
    /// Una losa o muro del modelo 3D, con los vértices en X/Y/Z y
    /// <see cref="Thickness"/> como espesor.
    /// </summary>
    public sealed class BridgeArea
    {
        public long Id;
        /// <summary>
        /// Vertex i is (X[i], Y[i], Z[i]). The arrays start empty rather than null.
        /// </summary>
        public double[] X = Array.Empty<double>();
        public double[] Y = Array.Empty<double>();
        public double[] Z = Array.Empty<double>();

        /// <summary>Espesor.</summary>
        public double Thickness;

        /// <summary>Nombre de sección.</summary>
        public string Section = string.Empty;

        /// <summary>True = muro; false = losa.</summary>
        public bool IsWall;

        /// <summary>Material del área.</summary>
        public MaterialPuente Material = new MaterialPuente();
    }
}
