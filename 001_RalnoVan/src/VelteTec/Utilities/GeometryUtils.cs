/*
 * Small vector helpers on XYZ points in the model's internal units: the distance between two
 * points, the unit direction from A to B, and the horizontal normal of AB. Null points throw, and
 * the direction helpers refuse points closer than 0.0001.
 */
using System;
using Autodesk.Revit.DB;

namespace RalnoVan.VelteTec.Utilities
{
    /// <summary>
    /// Utilidades de geometría para VelteTec
    /// </summary>
    public static class GeometryUtils
    {
        /// <summary>
        /// Calcula la distancia entre dos puntos
        /// </summary>
        /// <param name="point1">Punto 1</param>
        /// <param name="point2">Punto 2</param>
        /// <returns>Distancia entre los puntos</returns>
        public static double GetDistance(XYZ point1, XYZ point2)
        {
            if (point1 == null || point2 == null)
                throw new ArgumentNullException("Los puntos no pueden ser nulos");

            // The result is in the same units as the points, so Revit internal feet unless they
            // were converted.
            return point1.DistanceTo(point2);
        }

        /// <summary>
        /// Calcula el vector de dirección entre dos puntos (normalizado)
        /// </summary>
        /// <param name="pointA">Punto inicial</param>
        /// <param name="pointB">Punto final</param>
        /// <returns>Vector de dirección normalizado</returns>
        public static XYZ GetDirectionVector(XYZ pointA, XYZ pointB)
        {
            if (pointA == null || pointB == null)
                throw new ArgumentNullException("Los puntos no pueden ser nulos");

            XYZ direction = pointB - pointA;
            double length = direction.GetLength();

            // Checked before normalizing, so coincident points raise a clear error instead of
            // yielding a meaningless direction.
            if (length < 0.0001)
                throw new InvalidOperationException("Los puntos A y B están demasiado próximos");

            return direction.Normalize();
        }

        /// <summary>
        /// Calcula el vector normal horizontal perpendicular a la línea AB
        /// </summary>
        /// <param name="pointA">Punto inicial</param>
        /// <param name="pointB">Punto final</param>
        /// <returns>Vector normal horizontal normalizado</returns>
        public static XYZ GetHorizontalNormal(XYZ pointA, XYZ pointB)
        {
            // Inherits the null and too-close checks of GetDirectionVector.
            XYZ direction = GetDirectionVector(pointA, pointB);
            
            // Vector horizontal perpendicular a la dirección AB
            XYZ normal = new XYZ(direction.Y, -direction.X, 0).Normalize();
            
            // The normal is (y, -x, 0) normalized, a quarter turn clockwise in plan with Z
            // dropped: direction (1, 0, 0) gives (0, -1, 0), and a sloped AB still yields a
            // horizontal normal.
            return normal;
        }
    }
}
