/*
 * Collects findings and derives counts and a compliance score from them. Every property re-runs
 * its LINQ query over Hallazgos on each read, so the results follow later changes to the list.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Layout
{
    public sealed class Report
    {
        public List<Finding> Hallazgos { get; set; } = new List<Finding>();

        public IEnumerable<Finding> Verificados => Hallazgos.Where(h => h.Veredicto == Verdict2.SelloVerificado);

        public IEnumerable<Finding> FueraDeNorma => Hallazgos.Where(h => h.Veredicto == Verdict2.SelloFueraDeNorma);

        public IEnumerable<Finding> SinMedida => Hallazgos.Where(h => h.Veredicto == Verdict2.TrampaSinMedida);

        public IEnumerable<Finding> NoVerificables => Hallazgos.Where(h => h.Veredicto == Verdict2.NoVerificable);

        public IEnumerable<Finding> SinConexion => Hallazgos.Where(h => h.Veredicto == Verdict2.SinConexion);

        public int Total => Hallazgos.Count;

        public int Errores => Hallazgos.Count(h => h.EsError);

        public int Medidos => Hallazgos.Count(h => h.Evidencia.Medible);

        /// <summary>
        /// The score is verified findings as a percentage of measured ones, rounded to one decimal.
        /// For example, 3 verified out of 4 measured gives 75.0, and no measured findings gives 0.
        /// </summary>
        public double Score => Medidos == 0 ? 0d : Math.Round(Verificados.Count() * 100d / Medidos, 1);
    }
}
