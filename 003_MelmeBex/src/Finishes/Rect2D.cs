/*
 * Defines an immutable axis-aligned rectangle in plan coordinates, with helpers for size, centre,
 * inset and corner points used to make polygon outlines. The constructor sorts each pair of
 * coordinates, so X0 ≤ X1 and Y0 ≤ Y1 whatever order the corners are given in.
 */
using System;
using System.Collections.Generic;
using MelmeBex.Models.CieloPlafon;

namespace Finishes
{
    public readonly struct Rect2D
    {
        public Rect2D(double x0, double y0, double x1, double y1)
        {
            X0 = Math.Min(x0, x1);
            Y0 = Math.Min(y0, y1);
            X1 = Math.Max(x0, x1);
            Y1 = Math.Max(y0, y1);
        }

        public double X0 { get; }

        public double Y0 { get; }

        public double X1 { get; }

        public double Y1 { get; }

        public double Ancho
        {
            get
            {
                return X1 - X0;
            }
        }

        public double Largo
        {
            get
            {
                return Y1 - Y0;
            }
        }

        public double CentroX
        {
            get
            {
                return (X0 + X1) / 2.0;
            }
        }

        public double CentroY
        {
            get
            {
                return (Y0 + Y1) / 2.0;
            }
        }

        /// <summary>
        /// Moves every side inward by margen. An inset wider than the rectangle does not give a
        /// negative size: crossing edges stop at the centre, so width 3 inset by 2 gives width 0.
        /// </summary>
        public Rect2D Inset(double margen)
        {
            return new Rect2D(Math.Min(X0 + margen, CentroX), Math.Min(Y0 + margen, CentroY),
                Math.Max(X1 - margen, CentroX), Math.Max(Y1 - margen, CentroY));
        }

        public bool IsLargeEnough(double minimo = 0.05)
        {
            return Ancho >= minimo && Largo >= minimo;
        }

        /// <summary>
        /// Returns the corners in the order (X0,Y0), (X1,Y0), (X1,Y1), (X0,Y1), which is
        /// counterclockwise when Y points up.
        /// </summary>
        public List<PuntoXY> ToCorners()
        {
            return new List<PuntoXY>()
            {
                new PuntoXY(X0, Y0),
                new PuntoXY(X1, Y0),
                new PuntoXY(X1, Y1),
                new PuntoXY(X0, Y1)
            };
        }
    }
}
