/*
 * Supplies the local frame and data shapes for laying slab mesh bars. MarcoMalla turns plan points
 * between model and mesh coordinates, taking its angle from the longest outline edge folded into a
 * quarter turn. ContornoLosa holds an outline that is already rotated, together with its bounding
 * box. Tramo, Corrida and Apoyo are immutable records that describe segments, planned runs and
 * supports in those local coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalnoVan.Helpers.ColumnPlacer;

namespace RalnoVan.Helpers.Losas
{
    /// <summary>
    /// Marco de referencia de la malla: rota el plano XY un ángulo alrededor de Z.
    /// Ángulo cero es una identidad exacta.
    /// </summary>
    public readonly struct MarcoMalla
    {
        public double Cos { get; }
        public double Sen { get; }

        public MarcoMalla(double anguloRad)
        {
            Cos = Math.Cos(anguloRad);
            Sen = Math.Sin(anguloRad);
        }

        public static MarcoMalla Ejes => new MarcoMalla(0);

        /// Coordenadas modelo → locales del marco.
        public Pt2 ALocal(Pt2 p) => new Pt2(p.X * Cos + p.Y * Sen, -p.X * Sen + p.Y * Cos);

        /// Coordenadas locales del marco → modelo.
        public Pt2 AModelo(Pt2 p) => new Pt2(p.X * Cos - p.Y * Sen, p.X * Sen + p.Y * Cos);

        /// <summary>
        /// Frame axes expressed in model coordinates, with DirV a quarter turn counterclockwise
        /// from DirU.
        /// </summary>
        public Pt2 DirU => new Pt2(Cos, Sen);
        public Pt2 DirV => new Pt2(-Sen, Cos);

        /// <summary>
        /// Ángulo del eje X del marco. Se toma de la arista MÁS LARGA del contorno,
        /// no de la primera. Se normaliza a (-π/4, π/4].
        /// </summary>
        public static double AnguloDominante(IReadOnlyList<Pt2> contorno)
        {
            if (contorno == null || contorno.Count < 2) return 0;

            double mejorLargo = -1;
            double mejorAngulo = 0;

            int n = contorno.Count;
            for (int i = 0; i < n; i++)
            {
                // The modulo makes the last iteration use the closing edge from the final vertex
                // back to the first.
                Pt2 arista = contorno[(i + 1) % n] - contorno[i];
                double largo = arista.Length;
                // Because the comparison is strict, a tie keeps the earlier edge. Starting at -1
                // guarantees the first edge is taken even if it has zero length.
                if (largo <= mejorLargo) continue;

                mejorLargo = largo;
                mejorAngulo = Math.Atan2(arista.Y, arista.X);
            }

            return Normalizar(mejorAngulo);
        }

        /// <summary>Normaliza un ángulo al intervalo (-π/4, π/4].</summary>
        public static double Normalizar(double rad)
        {
            double tope = Math.PI / 2;
            // Mesh bars run in both directions, so angles are equivalent modulo 90°. Example: 100°
            // leaves 10°, while -30° becomes 60° and is then brought back to -30°.
            rad %= tope;
            if (rad < 0) rad += tope;
            if (rad > tope / 2) rad -= tope;
            return rad;
        }
    }

    /// <summary>
    /// A bar segment at coordinate V running from S to E. Largo is negative if E is less than S.
    /// </summary>
    public readonly record struct Tramo(double V, double S, double E)
    {
        public double Largo => E - S;
    }

    /// <summary>
    /// Corrida planificada: coordenada V de la primera línea, paso y cantidad de
    /// líneas, y extremos S/E de cada barra.
    /// </summary>
    public sealed record Corrida(
        double V, double Paso, int Cantidad, double S, double E);

    /// <summary>
    /// Apoyo de la corrida: coordenada del centro a lo largo del eje 1 y ancho de
    /// la faja bajo las barras.
    /// </summary>
    public sealed record Apoyo(double Coord, double Ancho);

    /// <summary>
    /// Contorno de losa y sus huecos en coordenadas LOCALES del marco de la malla
    /// (llegan ya girados), con la envolvente axis-aligned del exterior.
    /// </summary>
    public sealed class ContornoLosa
    {
        public List<Pt2> Exterior { get; set; } = new List<Pt2>();
        public List<List<Pt2>> Huecos { get; set; } = new List<List<Pt2>>();

        /// <summary>
        /// The bounds are set only in Crear and come from the exterior alone, so holes never widen
        /// them.
        /// </summary>
        public double MinU { get; private set; }
        public double MaxU { get; private set; }
        public double MinV { get; private set; }
        public double MaxV { get; private set; }

        public double AnchoU => MaxU - MinU;
        public double AnchoV => MaxV - MinV;

        /// <summary>
        /// Arma el contorno y sus huecos ya girados (coordenadas locales) con su
        /// envolvente. Devuelve null si el exterior tiene menos de 3 vértices.
        /// </summary>
        public static ContornoLosa Crear(List<Pt2> exterior, List<List<Pt2>> huecos)
        {
            if (exterior == null || exterior.Count < 3) return null;

            var contorno = new ContornoLosa
            {
                Exterior = exterior,
                Huecos = huecos ?? new List<List<Pt2>>(),
                MinU = exterior.Min(p => p.X),
                MaxU = exterior.Max(p => p.X),
                MinV = exterior.Min(p => p.Y),
                MaxV = exterior.Max(p => p.Y)
            };

            return contorno;
        }
    }
}
