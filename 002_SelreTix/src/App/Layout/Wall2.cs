/*
 * Models one straight wall run from Start to End, with an id, a stored Normal and a list of Zone
 * intervals. It derives its length, unit direction and point-on-segment geometry from the two
 * endpoints. Every derived value is recomputed on each call, so moving Start or End changes the
 * results at once. Normal is stored as given and never derived from the endpoints.
 */
using System.Diagnostics;
using System;
using System.Collections.Generic;
using App.Text;
using Electrical.Catalog;
namespace App.Layout
{
    public sealed class Wall2
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private long muroId;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string nombre = StringTable.GetString56();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Point2D start;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Point2D end;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Point2D normal;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<Zone> estorbos = new List<Zone>();

        public long MuroId
        {
            get
            {
                return muroId;
            }
            set
            {
                muroId = value;
            }
        }

        public string Nombre
        {
            get
            {
                return nombre;
            }
            set
            {
                nombre = value;
            }
        }

        public Point2D Start
        {
            get
            {
                return start;
            }
            set
            {
                start = value;
            }
        }

        public Point2D End
        {
            get
            {
                return end;
            }
            set
            {
                end = value;
            }
        }

        public Point2D Normal
        {
            get
            {
                return normal;
            }
            set
            {
                normal = value;
            }
        }

        public List<Zone> Estorbos
        {
            get
            {
                return estorbos;
            }
            set
            {
                estorbos = value;
            }
        }

        public double Largo
        {
            get
            {
                return Start.DistanceTo(End);
            }
        }

        /// <summary>
        /// Divides the end-minus-start vector by Largo. When Largo is 5 for a wall from (0,0) to
        /// (3,4), the result is (0.6, 0.8). Below 1e-9 it returns (1, 0) instead, which avoids
        /// dividing by zero on a degenerate wall.
        /// </summary>
        public Point2D Direccion
        {
            get
            {
                double largo = Largo;
                return (largo < 1e-9) ? new Point2D(1, 0) : new Point2D((End.X - Start.X) / largo, (End.Y - Start.Y) / largo);
            }
        }

        /// <summary>
        /// Walks distancia along Direccion without clamping, so a negative distancia, or one past
        /// Largo, lands on the wall's line beyond its ends. With Direccion (0.6, 0.8), PointAt(2.5)
        /// gives Start plus (1.5, 2).
        /// </summary>
        public Point2D PointAt(double distancia)
        {
            Point2D dir = Direccion;
            return new Point2D(Start.X + dir.X * distancia, Start.Y + dir.Y * distancia);
        }

        /// <summary>
        /// Takes the dot product of the offset from Start with Direccion and clamps it to 0..Largo.
        /// For the (0,0)-(3,4) wall, point (6,8) gives 10, which is clamped to 5, the end. A
        /// zero-length wall always yields 0.
        /// </summary>
        public double Project(Point2D punto)
        {
            Point2D dir = Direccion;
            double proyeccion = (punto.X - Start.X) * dir.X + (punto.Y - Start.Y) * dir.Y;
            return Math.Max(0, Math.Min(Largo, proyeccion));
        }

        /// <summary>
        /// Measures to the nearest point on the segment, not on the infinite line. Point (0,5)
        /// projects to 4, PointAt(4) is (2.4, 3.2), and a Euclidean DistanceTo then gives 3.
        /// </summary>
        public double DistanceFromPoint(Point2D punto)
        {
            return punto.DistanceTo(PointAt(Project(punto)));
        }

        public Wall2()
        {
        }
    }
}
