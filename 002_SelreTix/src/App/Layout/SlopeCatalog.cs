/*
 * Looks up the minimum drain slope for a pipe diameter from a rule table built out of the loaded
 * sizing settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;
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
        private static double GetMinimumSlope(IList<DrainSlopeRule> tabla, double diametroMm)
        {
            foreach (DrainSlopeRule regla in tabla)
            {
                // The bound is inclusive, so a diameter equal to HastaDiametroMm belongs to that
                // rule.
                if (diametroMm <= regla.HastaDiametroMm)
                    return regla.PendienteMinPct;
            }
            // An empty table yields 1.0.
            return tabla.Count > 0 ? tabla[tabla.Count - 1].PendienteMinPct : 1.0;
        }

        /// <summary>
        /// Una fila por tubo: la pendiente real entre sus extremos frente a la mínima de su
        /// diámetro. Solo se juzgan los tubos de sistemas por gravedad (desagüe y ventilación);
        /// los demás, y los verticales, no aplican. Un tubo horizontal queda sin pendiente.
        /// </summary>
        public static List<SlopeCheckRow> Check(Document doc, IEnumerable<Element> tubos, IList<DrainSlopeRule> criterios)
        {
            var filas = new List<SlopeCheckRow>();
            foreach (MEPCurve tubo in (tubos ?? Enumerable.Empty<Element>()).OfType<MEPCurve>())
            {
                Curve curva = (tubo.Location as LocationCurve)?.Curve;
                if (curva == null) continue;
                XYZ a = curva.GetEndPoint(0), b = curva.GetEndPoint(1);
                double horizontal = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                var fila = new SlopeCheckRow
                {
                    Id = tubo.Id,
                    Nombre = tubo.Name,
                    Sistema = tubo.MEPSystem?.Name ?? StringTable.GetString56(),
                    Nivel = (doc?.GetElement(tubo.LevelId) as Level)?.Name ?? StringTable.GetString56(),
                    DiametroMm = UnitUtils.ConvertFromInternalUnits(tubo.Diameter, UnitTypeId.Millimeters),
                    LongitudM = UnitUtils.ConvertFromInternalUnits(curva.Length, UnitTypeId.Meters),
                    PendienteRealPct = horizontal < 1e-9 ? 0 : Math.Abs(b.Z - a.Z) / horizontal * 100.0
                };
                fila.PendienteMinPct = GetMinimumSlope(criterios ?? new List<DrainSlopeRule>(), fila.DiametroMm);
                var tipoSistema = doc?.GetElement(tubo.MEPSystem?.GetTypeId() ?? ElementId.InvalidElementId) as Autodesk.Revit.DB.Plumbing.PipingSystemType;
                bool porGravedad = tipoSistema != null && PorGravedad.Contains(tipoSistema.SystemClassification);
                fila.Veredicto = !porGravedad || horizontal < 1e-9 ? PendingVerdict.NoAplica
                    : fila.PendienteRealPct < 1e-6 ? PendingVerdict.SinPendiente
                    : fila.PendienteRealPct + 1e-9 < fila.PendienteMinPct ? PendingVerdict.Insuficiente
                    : PendingVerdict.Correcta;
                filas.Add(fila);
            }
            return filas;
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
