/*
 * Looks up the minimum drain slope for a pipe diameter from a rule table built out of the loaded
 * sizing settings.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Electrical.Catalog;

namespace App.Layout
{
    /// <summary>
    /// Revisión de tuberías de desagüe frente a la pendiente mínima que corresponde a su diámetro.
    /// </summary>
    public static class SlopeCatalog
    {
        private const string MODULO = "SelreTix";

        /// <summary>Tabla de pendientes mínimas por diámetro.</summary>
        public static List<DrainSlopeRule> GetSlopeTable() => SizingTables.GetSlopeRules(SizingTables.ActiveStandard());

        /// <summary>Pendiente mínima para un diámetro: la del primer tramo que lo cubre; si ninguno lo cubre, la del último.</summary>
        private static double GetMinimumSlope(IList<DrainSlopeRule> a, double c)
        {
            foreach (DrainSlopeRule e in a)
            {
                // The bound is inclusive, so a diameter equal to HastaDiametroMm belongs to that
                // rule.
                if (c <= e.HastaDiametroMm)
                    return e.PendienteMinPct;
            }
            // An empty table yields 1.0.
            return a.Count > 0 ? a[a.Count - 1].PendienteMinPct : 1.0;
        }

        /// <summary>Clasificaciones de sistema que se revisan.</summary>
        private static readonly MEPSystemClassification[] PorGravedad =
        {
            MEPSystemClassification.Sanitary,
            MEPSystemClassification.Vent,
        };

        /// <summary>Categorías de tubería (rígida y flexible).</summary>
        public static readonly BuiltInCategory[] Categorias = { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves };
    }
}
