/*
 * Checks how RebarNumberingService.Plan groups bars by shape, diameter and length within a
 * tolerance, and how it orders and totals those groups. Bars are built directly with their type,
 * shape, shape length and an optional existing mark.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models;
using RalnoVan.Services;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>Rebar numbering's plan: bars of one shape, diameter and length (within the tolerance) share a mark.</summary>
    public class RebarNumberingTests
    {
        /// <summary>
        /// Two-position bar whose REBAR_SHAPE_LENGTH holds the length in feet (mm / 304.8) and
        /// whose ALL_MODEL_MARK string is set only when marca is given.
        /// </summary>
        private static Rebar Barra(Document doc, RebarBarType tipo, RebarShape forma, double largoMm, string? marca = null)
        {
            var bar = doc.Add(new Rebar { TypeId = tipo.Id, ShapeId = forma.Id, Quantity = 2 });
            var largo = new Parameter { Id = new ElementId(BuiltInParameter.REBAR_SHAPE_LENGTH) };
            largo.Set(largoMm / 304.8);
            bar.Parameters.Add(largo);
            var m = new Parameter { Id = new ElementId(BuiltInParameter.ALL_MODEL_MARK), StorageType = StorageType.String };
            if (marca != null) m.Set(marca);
            bar.Parameters.Add(m);
            return bar;
        }

        [Fact]
        public void Bars_within_the_length_tolerance_share_a_group_ordered_by_diameter_then_length()
        {
            var doc = new Document();
            var d12 = doc.Add(new RebarBarType { BarNominalDiameter = 12 / 304.8 });
            var d16 = doc.Add(new RebarBarType { BarNominalDiameter = 16 / 304.8 });
            var recta = doc.Add(new RebarShape { Name = "00" });
            // The 12 mm bars of 1000 and 1008 mm differ by 8 mm, inside the 10 mm tolerance; the
            // 1000 mm bar already marked B1 stays out of the plan because RenumberExisting is
            // false.
            var barras = new List<Rebar>
            {
                Barra(doc, d16, recta, 1000),
                Barra(doc, d12, recta, 1500),
                Barra(doc, d12, recta, 1000),
                Barra(doc, d12, recta, 1008),
                Barra(doc, d12, recta, 1000, marca: "B1"),
            };
            var cfg = new RebarNumberingConfig { LengthToleranceMm = 10, RenumberExisting = false };

            var grupos = new RebarNumberingService().Plan(barras, cfg);

            // Groups come out as 12 mm with two bars, 12 mm 1500 mm alone, then 16 mm, ordered by
            // diameter and then by length.
            Assert.Equal(new[] { (12.0, 2), (12.0, 1), (16.0, 1) }, grupos.Select(g => (g.DiameterMm, g.Rebars.Count)));
            // BarCount counts positions: two bars of Quantity 2 give 4.
            Assert.Equal(4, grupos[0].BarCount);
            Assert.Equal(1500, grupos[1].LengthMm, 6);
        }
    }
}
