/*
 * Immutable edge of an outline, either a straight line or a circular arc between the same two
 * endpoints. An arc is marked only by its stored centre.
 */
using System;

namespace Addin.BrickPlacement
{
    // Tramo de contorno (recto o de arco) en coordenadas del sitio.
    public readonly struct PathSegment
    {
        private readonly double x0;
        private readonly double y0;
        private readonly double x1;

        private readonly double y1;

        // Centro del arco; NaN en las aristas que no son de arco.
        private readonly double centerX;
        private readonly double centerY;
        public double X0
        {
            get
            {
                return this.x0;
            }
        }

        public double Y0
        {
            get
            {
                return this.y0;
            }
        }

        public double X1
        {
            get
            {
                return this.x1;
            }
        }

        public double Y1
        {
            get
            {
                return this.y1;
            }
        }

        public double Cx
        {
            get
            {
                return this.centerX;
            }
        }

        public double Cy
        {
            get
            {
                return this.centerY;
            }
        }

        public bool EsArco
        {
            get
            {
                return !double.IsNaN(this.Cx);
            }
        }

        /// <summary>
        /// Straight-line distance between the endpoints, also for arcs, where it is the chord and
        /// not the arc length.
        /// </summary>
        public double Largo
        {
            get
            {
                return Math.Sqrt(((this.X1 - this.X0) * (this.X1 - this.X0)) + ((this.Y1 - this.Y0) * (this.Y1 - this.Y0)));
            }
        }

        /// <summary>
        /// Omitting the centre gives a straight edge; passing only one centre coordinate leaves the
        /// other NaN, and EsArco checks the X coordinate alone.
        /// </summary>
        public PathSegment(double x0, double y0, double x1, double y1, double? centerX = null, double? centerY = null)
        {
            this.x0 = x0;
            this.y0 = y0;
            this.x1 = x1;
            this.y1 = y1;
            this.centerX = centerX ?? double.NaN;
            this.centerY = centerY ?? double.NaN;
        }
    }
}
