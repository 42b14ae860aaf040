/*
 * Rates a pipe's declared diameter against the load it carries, using a table of pipe sizes.
 * Evaluate reads the load and the declared diameter from a SizingResult and writes back the
 * smallest diameter that would carry the load and a verdict. The load is a flow in L/s when the
 * european flag is set, and fixture units otherwise. Each table row's capacity is read in the same
 * unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Electrical.Catalog;

namespace CompletenessCheck
{
    public static class PipeSizing
    {
        private const string MODULO = "SelreTix";

        private const double VERTICALIDAD = 0.9;
        private const double MISMO_EJE_PIES = 1.0;
        private const double AVISO = 0.9;

        /// <summary>
        /// Element categories this check covers: pipes, flexible pipes, pipe fittings and plumbing
        /// fixtures.
        /// </summary>
        public static readonly BuiltInCategory[] Categorias = new BuiltInCategory[]
        {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PlumbingFixtures
        };

        /// <summary>
        /// True when the two points lie within MISMO_EJE_PIES of each other in both X and Y. Z is
        /// ignored, so points stacked at different heights still match.
        /// </summary>
        private static bool SameAxis(XYZ a, XYZ c) => Math.Abs(a.X - c.X) <= MISMO_EJE_PIES && Math.Abs(a.Y - c.Y) <= MISMO_EJE_PIES;

        private static void Evaluate(SizingResult result, IList<PipeSizeRow> rows, bool european)
        {
            // A null table is treated as empty. Rows are sorted by ascending diameter, so the
            // "first row" and "last row" searches below find the smallest and largest candidates.
            List<PipeSizeRow> ordered = (rows ?? new List<PipeSizeRow>()).OrderBy(row => row.DiametroMm).ToList();
            double carga = european ? result.CaudalLs : result.Unidades;

            double CapacityOf(PipeSizeRow row) => european ? row.MaxFlowLs : row.UnidadesMax;
            bool HasCapacity(PipeSizeRow row) => CapacityOf(row) > 0.0;
            bool MeetsLoad(PipeSizeRow row) => CapacityOf(row) >= carga;
            bool MatchesDiameter(PipeSizeRow row) => Math.Abs(row.DiametroMm - result.DiametroMm) < 1.0;
            bool FitsDiameter(PipeSizeRow row) => row.DiametroMm <= result.DiametroMm;

            if (carga <= 0.0)
            {
                result.Veredicto = Verdict.SinAparatos;
                result.DiametroNecesarioMm = 0.0;
            }
            else
            {
                // Reaching the else branch means at least one row exists, so indexing ordered[0]
                // and ordered[Count - 1] stays within range.
                bool anyCapacity = ordered.Any(HasCapacity);
                if (!anyCapacity)
                {
                    result.Veredicto = Verdict.SinAparatos;
                    result.DiametroNecesarioMm = 0.0;
                }
                else
                {
                    PipeSizeRow needed = ordered.FirstOrDefault(MeetsLoad);
                    // When no row can carry the load, the largest diameter in the table is
                    // reported as the required one.
                    result.DiametroNecesarioMm = (needed != null) ? needed.DiametroMm : ordered[ordered.Count - 1].DiametroMm;
                    PipeSizeRow current = ordered.FirstOrDefault(MatchesDiameter);
                    // Capacity comes from the row within 1 mm of the declared diameter. Failing
                    // that, it comes from the largest row not above it, and then from the smallest
                    // row. Example with rows 20 mm → 0.5 and 25 mm → 1.0 L/s: a declared 22 mm
                    // uses 0.5.
                    double capacity = (current != null) ? CapacityOf(current) : CapacityOf(ordered.LastOrDefault(FitsDiameter) ?? ordered[0]);
                    if (!(capacity <= 0.0) && !(carga > capacity))
                    {
                        // Example: load 0.95 against capacity 1.0 is at least 90%, so the verdict
                        // is Ajustado. A load of 0.8 gives Correcto.
                        result.Veredicto = (carga >= capacity * AVISO) ? Verdict.Ajustado : Verdict.Correcto;
                    }
                    else
                    {
                        result.Veredicto = Verdict.Insuficiente;
                    }
                }
            }
        }
    }
}
