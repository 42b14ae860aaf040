/*
 * Checks fixture spacing in plan using only X and Y; height is ignored. MedirSeparacion must run
 * first, because it fills in the spacings, the nearest-neighbor distance and the area on the
 * FixtureSpacing. Dictaminar then reads those fields and chooses a verdict against a SpacingRule's
 * limits.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Electrical.Catalog;

namespace App.Layout {

    /// <summary>Mide una aparato y avisa si su escuadra no casa.</summary>
    public static class FixtureSpacingAnalyzer {

        private const string MODULO = "SelreTix";
        /// <summary>
        /// A neighbor counts along one axis only when its offset on that axis is more than 1.5
        /// times its offset on the other; diagonal neighbors count only toward the nearest
        /// distance.
        /// </summary>
        private const double DOMINANCIA = 1.5;
        /// <summary>
        /// Points within 5 cm of the fixture are treated as the same spot and ignored.
        /// </summary>
        private const double DUPLICADO_M = 0.05;

        /// <summary>Categorías permitidas en escuadras.</summary>
        public static readonly BuiltInCategory[] Categorias = new[] {
            BuiltInCategory.OST_Sprinklers
        };

        /// <summary>
        /// Una ficha por rociador con su posición: separaciones a sus vecinos en X e Y, el vecino
        /// más cercano, el área que cubre y el veredicto frente al perfil de la clase de riesgo.
        /// Los vecinos se buscan hasta el doble de la separación máxima.
        /// </summary>
        public static List<FixtureSpacing> Analyze(Document doc, IEnumerable<Element> rociadores, SpacingRule perfil) {
            var puntos = new List<(Element, XYZ)>();
            foreach (Element e in rociadores ?? new List<Element>())
                if (e.Location is LocationPoint lp && lp.Point != null) puntos.Add((e, lp.Point));
            double alcance = UnitUtils.ConvertToInternalUnits(perfil.SeparacionMaxM * 2, UnitTypeId.Meters);
            var fichas = new List<FixtureSpacing>();
            foreach ((Element e, XYZ p) in puntos) {
                var f = new FixtureSpacing {
                    Id = e.Id,
                    Nombre = e.Name,
                    Nivel = (doc?.GetElement(e.LevelId) as Level)?.Name ?? App.Text.StringTable.GetString56(),
                    AreaMaxM2 = perfil.AreaMaxM2
                };
                MedirSeparacion(f, p, puntos, alcance);
                Dictaminar(f, perfil);
                fichas.Add(f);
            }
            return fichas;
        }

        /// <summary>
        /// The point and the neighbor points are in internal units, and areaMax is compared
        /// directly with distances in those same units.
        /// </summary>
        private static void MedirSeparacion(FixtureSpacing f, XYZ p, List<System.ValueTuple<Element, XYZ>> puntos, double areaMax) {
            double mejorX = double.MaxValue;
            double mejorY = double.MaxValue;
            double infimo = double.MaxValue;
            double duplicadoP = UnitUtils.ConvertToInternalUnits(DUPLICADO_M, UnitTypeId.Meters);

            foreach ((Element otro, XYZ q) in puntos) {
                // The fixture's own entry is skipped by id.
                if (otro.Id == f.Id) continue;
                double dx = Math.Abs(q.X - p.X);
                double dy = Math.Abs(q.Y - p.Y);
                double d = Math.Sqrt(dx * dx + dy * dy);
                // This check drops stacked copies before they could set a nearest distance of
                // almost zero.
                if (d <= duplicadoP) continue;
                if (d > areaMax) continue;                                  // lejos: hueco

                if (d < infimo) infimo = d;
                // For example, dx 3 and dy 1 makes an X candidate, because 3 > 1.5. With dx 2 and
                // dy 1.5 neither axis dominates, so that neighbor only counts toward the nearest
                // distance.
                if (dx > dy * DOMINANCIA) { if (dx < mejorX) mejorX = dx; }
                else if (dy > dx * DOMINANCIA) { if (dy < mejorY) mejorY = dy; }
            }

            // MaxValue left in place means no candidate was found, and it is stored as 0.
            f.SpacingXM = mejorX == double.MaxValue ? 0 : UnitUtils.ConvertFromInternalUnits(mejorX, UnitTypeId.Meters);
            f.SpacingYM = mejorY == double.MaxValue ? 0 : UnitUtils.ConvertFromInternalUnits(mejorY, UnitTypeId.Meters);
            f.VecinoMasCercanoM = infimo == double.MaxValue ? 0 : UnitUtils.ConvertFromInternalUnits(infimo, UnitTypeId.Meters);
            // An area is computed only when both axes have a spacing, for example 3.0 × 3.5 = 10.5
            // m²; otherwise it stays 0.
            f.AreaM2 = f.SpacingXM > 0 && f.SpacingYM > 0 ? f.SpacingXM * f.SpacingYM : 0;
        }

        private static void Dictaminar(FixtureSpacing f, SpacingRule perfil) {
            // No neighbor in range gives SinVecinos before any limit is checked.
            if (f.VecinoMasCercanoM <= 0) {
                f.Veredicto = FixtureVerdict.SinVecinos;
                return;
            }
            // The tests run in order and the first match wins: area, then maximum spacing, then
            // minimum spacing. A zero area skips the area test.
            if (f.AreaM2 > 0 && f.AreaM2 > perfil.AreaMaxM2) f.Veredicto = FixtureVerdict.AreaExcedida;
            else if (f.SpacingXM > perfil.SeparacionMaxM || f.SpacingYM > perfil.SeparacionMaxM) f.Veredicto = FixtureVerdict.SeparacionExcesiva;
            else if (f.VecinoMasCercanoM < perfil.SeparacionMinM) f.Veredicto = FixtureVerdict.DemasiadoJuntos;
            else f.Veredicto = FixtureVerdict.Correcto;
        }
    }
}
