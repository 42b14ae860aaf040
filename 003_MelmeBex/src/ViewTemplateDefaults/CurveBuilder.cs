/*
 * Turns a closed ring of smooth (U,V) segments into Revit curves joined end to end. punto maps a
 * (U,V) position to model space, and vector maps a (U,V) direction. Each segment ends exactly at
 * the next one's start point, so the loop closes, and if any single segment fails the whole result
 * is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using MelmeBex.Models.MuroCara;

namespace ViewTemplateDefaults
{
    /// <summary>
    /// Convierte el contorno exterior analítico en curvas Revit lisas y cerradas, compartiendo el
    /// punto final de cada tramo con el siguiente.
    /// </summary>
    public static class CurveBuilder
    {
        /// <summary>
        /// Returns null when there are fewer than two segments. Segment i runs from start i to
        /// start i+1, and the last segment wraps to the first start.
        /// </summary>
        public static List<Curve> BuildCurves(IReadOnlyList<TramoSuave> tramos, Func<double, double, XYZ> punto, Func<double, double, XYZ> vector, double tol)
        {
            int n = tramos.Count;
            if (n < 2) return null;
            List<XYZ> puntos = tramos.Select(t => punto(t.Inicio.U, t.Inicio.V)).ToList();
            List<Curve> curvas = new List<Curve>(n);
            for (int i = 0; i < n; i++)
            {
                Curve c = CurvaExterior(tramos[i], punto, vector, puntos[i], puntos[(i + 1) % n], tol);
                if (c == null) return null;
                curvas.Add(c);
            }
            return curvas;
        }

        private static Curve CurvaExterior(
            TramoSuave tramo, Func<double, double, XYZ> punto, Func<double, double, XYZ> vector,
            XYZ a, XYZ b, double tol)
        {
            // A segment shorter than tol cannot be built.
            if (a.DistanceTo(b) < tol) return null;
            try
            {
                switch (tramo.Tipo)
                {
                    case TipoTramo.Elipse:
                        XYZ centro = punto(tramo.Centro.U, tramo.Centro.V);
                        XYZ p = vector(tramo.EjeP.U, tramo.EjeP.V);
                        XYZ q = vector(tramo.EjeQ.U, tramo.EjeQ.V);
                        // Rotates the conjugate semi-diameters p and q onto the principal axes
                        // using tan 2θ = 2p·q / (|p|²−|q|²). For example, with p=(2,0,0) and
                        // q=(0,1,0), p·q is 0 and the rotation is 0, giving radii 2 and 1.
                        double giro = 0.5 * Math.Atan2(2 * p.DotProduct(q), p.DotProduct(p) - q.DotProduct(q));
                        XYZ eje0 = p * Math.Cos(giro) + q * Math.Sin(giro);
                        XYZ eje90 = q * Math.Cos(giro) - p * Math.Sin(giro);
                        double r0 = eje0.GetLength(), r90 = eje90.GetLength();
                        if (r0 < tol || r90 < tol) return null;
                        XYZ xAxis = eje0 / r0;
                        // Removes any remaining component along xAxis so the two axes are exactly
                        // perpendicular.
                        XYZ yAxis = (eje90 - xAxis * eje90.DotProduct(xAxis)).Normalize();
                        // The segment's angles are given against p, so they are shifted by the
                        // rotation.
                        double start = tramo.Desde - giro, end = tramo.Hasta - giro;
                        // Radii equal to within a relative 1e-9 produce an arc instead of an
                        // ellipse.
                        Curve curva = Math.Abs(r0 - r90) <= 1e-9 * Math.Max(r0, r90)
                            ? Arc.Create(centro, r0, start, end, xAxis, yAxis)
                            : Ellipse.CreateCurve(centro, r0, r90, xAxis, yAxis, start, end);
                        // The curve is kept only if its ends meet the shared points within 1e-6.
                        // This keeps the loop closed.
                        return curva.GetEndPoint(0).DistanceTo(a) < 1e-6 && curva.GetEndPoint(1).DistanceTo(b) < 1e-6
                            ? curva : null;
                    case TipoTramo.Curva:
                        // The first and last stored points are replaced by the shared ends a and
                        // b. Interior points closer than tol to the previous knot are skipped.
                        List<XYZ> knots = new List<XYZ>(tramo.Puntos.Count) { a };
                        for (int i = 1; i < tramo.Puntos.Count - 1; i++)
                        {
                            XYZ p0 = punto(tramo.Puntos[i].U, tramo.Puntos[i].V);
                            if (p0.DistanceTo(knots[knots.Count - 1]) >= tol) knots.Add(p0);
                        }
                        // An interior knot too close to b is dropped so that b does not duplicate
                        // it. The count check keeps a in place.
                        if (knots.Count > 1 && knots[knots.Count - 1].DistanceTo(b) < tol) knots.RemoveAt(knots.Count - 1);
                        knots.Add(b);
                        // With no usable interior knot, the segment falls back to a straight line.
                        if (knots.Count < 3) return Line.CreateBound(a, b);
                        HermiteSplineTangents tg = new HermiteSplineTangents();
                        // End tangents are set only when the segment provides them.
                        if (tramo.TangenteInicio.HasValue) tg.StartTangent = vector(tramo.TangenteInicio.Value.U, tramo.TangenteInicio.Value.V).Normalize();
                        if (tramo.TangenteFin.HasValue) tg.EndTangent = vector(tramo.TangenteFin.Value.U, tramo.TangenteFin.Value.V).Normalize();
                        return HermiteSpline.Create(knots, false, tg);
                    default:
                        return Line.CreateBound(a, b);
                }
            }
            catch (Exception ex)
            {
                // Any API exception is logged and makes the whole loop null.
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString4926(), ex);
                return null;
            }
        }
    }
}
