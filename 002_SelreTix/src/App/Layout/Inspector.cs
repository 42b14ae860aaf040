/*
 * Judges plumbing connection points against the trap seal range. Evidence for each point comes
 * through a delegate supplied by the caller, and each point becomes a finding in a Report.
 * MeasureRise turns a traced run of points into a seal height by measuring how far the run climbs
 * after its lowest point.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;
using DrainVent;

namespace App.Layout
{
    public static partial class Inspector
    {
        private const string MODULO = "SelreTix";
        private const double EPS = 1e-09;
        public const double SELLO_MIN_M = 0.05;
        public const double SELLO_MAX_M = 0.1;
        public const string FUENTE_PERU = "RNE IS.010 Art. 21 i)";
        public const double RECORRIDO_MAX_M = 2d;
        public const double SUBIDA_MINIMA_M = 0.01;

        public static readonly string[] PalabrasTrampa = new string[]
        {
            StringTable.fzd(), StringTable.fze(), StringTable.fzf(), StringTable.fzg(), StringTable.fzh(),
            StringTable.fzi(), StringTable.fzj(), StringTable.fzk(), StringTable.fzl(), StringTable.fzm()
        };

        public static bool ContainsTrapWord(string? texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return false;
            // The text is lowercased before the substring test, so a table entry can only match if
            // it is itself lowercase.
            string t = texto!.ToLowerInvariant();
            return PalabrasTrampa.Any(palabra => t.Contains(palabra));
        }

        /* Altura que sube el recorrido despues de su punto mas bajo. */
        public static double? MeasureRise(IReadOnlyList<Point3>? puntos)
        {
            if (puntos == null || puntos.Count < 3) return null;

            // The first lowest point wins ties, and it must lie strictly inside the run. For
            // example, Z values 0, -0.08 and -0.02 give bottom index 1, top -0.02 and a rise of
            // 0.06 m.
            int bajo = 0;
            for (int i = 1; i < puntos.Count; i++)
            {
                if (puntos[i].Z < puntos[bajo].Z) bajo = i;
            }
            if (bajo == 0 || bajo == puntos.Count - 1) return null;

            double fondo = puntos[bajo].Z;
            double tope = fondo;
            for (int i = bajo + 1; i < puntos.Count; i++)
            {
                if (puntos[i].Z > tope) tope = puntos[i].Z;
            }

            double subida = tope - fondo;
            // A rise under 1 cm counts as no trap, so the method returns null.
            return subida < SUBIDA_MINIMA_M ? (double?)null : subida;
        }

        /// <summary>
        /// Veredicto de un punto: sin desagüe no se puede verificar; con desagüe sin conectar, sin
        /// conexión; con un sello medido, verificado si está entre el mínimo y el máximo y fuera de
        /// norma si no; con una trampa identificada pero sin medida, trampa sin medida.
        /// </summary>
        public static Finding Evaluate(PlumbingConnection punto, SealRecord evidencia, SealSettings? criterio)
        {
            criterio ??= new SealSettings();
            var hallazgo = new Finding
            {
                Punto = punto,
                Evidencia = evidencia ?? new SealRecord(),
                SelloMinM = criterio.SelloMinM,
                SelloMaxM = criterio.SelloMaxM,
                Fuente = criterio.Fuente
            };
            if (punto == null || !punto.TieneDesague) hallazgo.Veredicto = Verdict2.NoVerificable;
            else if (!punto.Conectado) hallazgo.Veredicto = Verdict2.SinConexion;
            else if (hallazgo.Evidencia.Medible)
                hallazgo.Veredicto = hallazgo.Evidencia.SelloM >= criterio.SelloMinM - EPS && hallazgo.Evidencia.SelloM <= criterio.SelloMaxM + EPS
                    ? Verdict2.SelloVerificado
                    : Verdict2.SelloFueraDeNorma;
            else hallazgo.Veredicto = ContainsTrapWord(hallazgo.Evidencia.Elemento) ? Verdict2.TrampaSinMedida : Verdict2.NoVerificable;
            return hallazgo;
        }

        public static Report Evaluate(IEnumerable<PlumbingConnection>? puntos, Func<PlumbingConnection, SealRecord>? evidenciaDe, SealSettings? criterio)
        {
            var informe = new Report();
            foreach (PlumbingConnection punto in puntos ?? Enumerable.Empty<PlumbingConnection>())
            {
                // A missing delegate, or one that returns null, yields an empty SealRecord, so
                // each point still gets a finding.
                SealRecord evidencia = evidenciaDe?.Invoke(punto) ?? new SealRecord();
                informe.Hallazgos.Add(Evaluate(punto, evidencia, criterio));
            }
            return informe;
        }
    }
}
