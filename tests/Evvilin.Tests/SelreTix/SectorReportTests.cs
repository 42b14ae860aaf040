/*
 * Tests SummaryBuilder, which splits elements into sector rows by level or by scope box, sums pipe
 * and duct lengths in metres and counts equipment and fixtures per row. Elements with no sector go
 * to a row named by the Sec_SinSector text, and a fourth row totals everything. Tramo sets the
 * category, level and a straight location on an element before adding it, so the builder can read
 * all three.
 */
using System.Linq;
using App.Layout;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using SelreTix.Localization;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Report by sector (CmdReportePorSector): services and counted elements split by levels or scope boxes.
    public class SectorReportTests
    {
        private static Category Categoria(BuiltInCategory c) => new Category { Id = new ElementId(c) };

        /// <summary>
        /// Generic so it returns the pipe or duct type passed in; the run lies along x at y = z = 1
        /// between x0 and x1 in feet.
        /// </summary>
        private static T Tramo<T>(Document doc, T tramo, BuiltInCategory c, ElementId nivel, double x0, double x1) where T : Element
        {
            tramo.Category = Categoria(c);
            tramo.LevelId = nivel;
            tramo.Location = new LocationCurve(Line.CreateBound(new XYZ(x0, 1, 1), new XYZ(x1, 1, 1)));
            return doc.Add(tramo);
        }

        [Fact]
        public void ElementsAreSummedPerLevelWithTheUnleveledOnesApartAndATotal()
        {
            var doc = new Document();
            // The upper level is created first, yet the rows come out Nivel 1 then Nivel 2, not in
            // creation order.
            Level alto = Level.Create(doc, 10); alto.Name = "Nivel 2";
            Level bajo = Level.Create(doc, 0); bajo.Name = "Nivel 1";
            var elementos = new Element[]
            {
                Tramo(doc, new Pipe(), BuiltInCategory.OST_PipeCurves, bajo.Id, 0, 10),
                Tramo(doc, new Duct(), BuiltInCategory.OST_DuctCurves, alto.Id, 0, 5),
                doc.Add(new FamilyInstance { Category = Categoria(BuiltInCategory.OST_MechanicalEquipment), LevelId = alto.Id }),
                doc.Add(new FamilyInstance { Category = Categoria(BuiltInCategory.OST_PlumbingFixtures) }),
            };

            var filas = SummaryBuilder.ByLevels(doc, elementos);

            Assert.Equal(new[] { "Nivel 1", "Nivel 2", Lang.Get("Sec_SinSector") }, filas.Take(3).Select(f => f.Sector).ToArray());
            // 10 ft of pipe is 3.048 m and 5 ft of duct 1.524 m; the fixture has no level, so it
            // falls in the no-sector row.
            Assert.Equal(3.048, filas[0].TuberiaM, 6);
            Assert.Equal(1.524, filas[1].DuctoM, 6);
            Assert.Equal(1, filas[1].Equipos);
            Assert.Equal(1, filas[2].Aparatos);
            SectorSummary total = filas[3];
            // The total row counts all four elements and their ids and repeats the 3.048 m of
            // pipe.
            Assert.Equal(4, total.Total);
            Assert.Equal(4, total.Ids.Count);
            Assert.Equal(3.048, total.TuberiaM, 6);
        }

        [Fact]
        public void ARunGoesOnlyToTheScopeBoxHoldingItsCentre()
        {
            var doc = new Document();
            // Sector B is added before Sector A, yet the rows come out A then B; A spans x 0–10
            // and B 10–20.
            foreach (var (nombre, x0) in new[] { ("Sector B", 10.0), ("Sector A", 0.0) })
                doc.Add(new Element { Name = nombre, Category = Categoria(BuiltInCategory.OST_VolumeOfInterest),
                    BoundingBox = new BoundingBoxXYZ { Min = new XYZ(x0, 0, 0), Max = new XYZ(x0 + 10, 10, 10) } });
            // From 2 to 14: it reaches into B, but its centre (8) lies in A.
            Pipe tubo = Tramo(doc, new Pipe(), BuiltInCategory.OST_PipeCurves, ElementId.InvalidElementId, 2, 14);
            // This run lies outside both boxes, so it lands in the no-sector row.
            Pipe fuera = Tramo(doc, new Pipe(), BuiltInCategory.OST_PipeCurves, ElementId.InvalidElementId, 30, 32);

            var filas = SummaryBuilder.ByScopeBoxes(doc, new Element[] { tubo, fuera });

            Assert.Equal(new[] { "Sector A", "Sector B", Lang.Get("Sec_SinSector") }, filas.Take(3).Select(f => f.Sector).ToArray());
            Assert.Equal(new[] { tubo.Id }, filas[0].Ids);
            // Sector B still gets a row, with a zero total, and the total row counts 2.
            Assert.Equal(0, filas[1].Total);
            Assert.Equal(new[] { fuera.Id }, filas[2].Ids);
            Assert.Equal(2, filas[3].Total);
        }
    }
}
