/*
 * Holds one straight or curved stretch of a face in host coordinates; it can't be changed after
 * construction.
 */
namespace Finishes
{
    // Un TRAMO de la cara: (StartX,StartY)-(EndX,EndY) es la recta del tramo en
    // coordenadas del host. (MidX,MidY) es el punto medio del arco por si el tramo es CURVO.
    internal readonly struct ArcSegment
    {
        public readonly double StartX, StartY, EndX, EndY; public readonly System.Nullable<double> MidX, MidY;
        public ArcSegment(double startX, double startY, double endX, double endY, System.Nullable<double> midX = null, System.Nullable<double> midY = null)
        {
            StartX = startX;
            StartY = startY;
            EndX = endX;
            EndY = endY;
            MidX = midX;
            MidY = midY;
        }
        /// <summary>
        /// True only when both mid coordinates are set; if only one is given, the stretch is
        /// treated as straight.
        /// </summary>
        public bool EsArco => MidX.HasValue && MidY.HasValue;
    }
}
