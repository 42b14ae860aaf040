/*
 * Finds where a horizontal line y = c passes through a curved beam's ring, the band of radius
 * radio ± medioAncho around centro. Cruces cuts the line against the outer and inner circles into
 * one or two chords. It keeps only the chords whose midpoint lies on the arc from ini through
 * medio to fin, widened slightly at both ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelmeBex.Models.Ladrillo
{
    // ▓▓▓▓▓ APOYO EN CURVA ▓▓▓▓▓
    //
    // Cruces de una recta horizontal con la corona de una viga curva
    // (extradós e intradós alrededor del eje del arco).

    public static class ApoyoCurvo
    {
        /// <summary>
        /// Valor mínimo de |cos θ| del punto medio de un cruce para que cuente.
        /// </summary>
        public const double SenoMinimo = 0.5;

        /// <summary>
        /// Los segmentos de la recta <c>y = c</c> que caen dentro de la corona de
        /// radio <paramref name="radio"/> ± <paramref name="medioAncho"/> centrada en
        /// <paramref name="centro"/>, y cuyo punto medio queda dentro del tramo de arco
        /// <paramref name="ini"/> → <paramref name="medio"/> → <paramref name="fin"/>.
        /// Si la recta corta también el intradós, salen dos segmentos.
        /// </summary>
        public static System.Collections.Generic.List<System.ValueTuple<double, double>> Cruces(System.ValueTuple<double, double> centro, double radio, double medioAncho, System.ValueTuple<double, double> ini, System.ValueTuple<double, double> medio, System.ValueTuple<double, double> fin, double c)
        {
            var vacio = new System.Collections.Generic.List<System.ValueTuple<double, double>>();
            // A non-positive radius or half width yields an empty list; the same list object is
            // later filled and returned as the result.
            if (radio <= 0 || medioAncho <= 0) return vacio;

            double rOut = radio + medioAncho;                // extradós; rIn = intradós.
            double rIn = System.Math.Max(0, radio - medioAncho);
            double v = c - centro.Item2;
            if (System.Math.Abs(v) >= rOut) return vacio;   // la recta no toca la corona

            double rOutIn = System.Math.Sqrt(rOut * rOut - v * v);
            var secs = new System.Collections.Generic.List<System.ValueTuple<double, double>>();
            // Example: centre (0,0), radius 1, half width 0.1, c = 0.5 gives an outer half chord
            // of √0.96 ≈ 0.980 and an inner one of √0.56 ≈ 0.748. That yields the chords
            // −0.980…−0.748 and 0.748…0.980.
            if (System.Math.Abs(v) < rIn)
            {
                double rb = System.Math.Sqrt(rIn * rIn - v * v);
                secs.Add((centro.Item1 - rOutIn, centro.Item1 - rb));
                secs.Add((centro.Item1 + rb, centro.Item1 + rOutIn));
            }
            else secs.Add((centro.Item1 - rOutIn, centro.Item1 + rOutIn));

            double openIni = Angulo(centro, ini);
            double openFin = Normalizar(Angulo(centro, fin) - openIni);
            // openFin is the sweep from ini, measured counter-clockwise unless medio falls outside
            // it. In that case the arc runs clockwise and the sweep becomes the complement.
            bool antiH = Normalizar(Angulo(centro, medio) - openIni) <= openFin;
            if (!antiH) openFin = 2 * System.Math.PI - openFin;

            // Holgura angular del medio ancho en los extremos del arco
            double kr = medioAncho / radio;

            foreach (var s in secs)
            {
                double x1 = s.Item1, x2 = s.Item2;
                double du = (x1 + x2) / 2 - centro.Item1;
                double dist = System.Math.Sqrt(du * du + v * v);
                // Chords are dropped when their midpoint is at the centre, or when |cos θ| =
                // |du|/dist is below SenoMinimo, that is, when the midpoint lies more than 60°
                // from the x axis.
                if (dist < 1e-9 || System.Math.Abs(du) / dist < SenoMinimo) continue;
                double aCruce = System.Math.Atan2(v, du);
                double rel = antiH ? Normalizar(aCruce - openIni) : Normalizar(openIni - aCruce);
                // rel is the midpoint's angle from ini in the arc's direction; kr (0.1 rad for
                // half width 0.1 on radius 1) extends the window past both ends, and rel ≥ 2π − kr
                // admits midpoints just before ini.
                if (rel <= openFin + kr || rel >= 2 * System.Math.PI - kr)
                    vacio.Add(s);
            }
            return vacio;
        }

        static double Angulo(System.ValueTuple<double, double> centro, System.ValueTuple<double, double> p) => System.Math.Atan2(p.Item2 - centro.Item2, p.Item1 - centro.Item1);
        static double Normalizar(double angulo)
        {
            double tau = 2 * System.Math.PI;
            // The % operator keeps the dividend's sign, so a negative remainder is shifted up by
            // 2π; for example, −π/2 becomes 3π/2.
            angulo %= tau;
            return angulo < 0 ? angulo + tau : angulo;
        }
    }
}
