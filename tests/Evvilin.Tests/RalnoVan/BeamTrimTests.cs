/*
 * Runs BeamTrimService.TrimEstribos on one beam that crosses a column: once in each trim mode, and
 * once with the beam hosting rebar. Modelo builds a fresh document for every call, so no trim
 * works on the result of an earlier one.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Helpers;
using RalnoVan.UI.Views;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>CmdTrimBeams: beams cut where they cross columns, at the axis or at both faces.</summary>
    public class BeamTrimTests
    {
        /// <summary>
        /// The column's box spans x 9.5 to 10.5 ft and the beam runs the full 20 ft through it, so
        /// the beam crosses exactly one column.
        /// </summary>
        private static Document Modelo(out ElementId viga)
        {
            var doc = new Document();
            // A 20 ft beam along X over a 1 ft column at mid-span.
            doc.Add(new FamilyInstance
            {
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralColumns) },
                Location = new LocationPoint(new XYZ(10, 0, 0)),
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(9.5, -0.5, 0), Max = new XYZ(10.5, 0.5, 10) },
            });
            viga = doc.Add(new FamilyInstance
            {
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralFraming) },
                Location = new LocationCurve(Line.CreateBound(new XYZ(0, 0, 10), new XYZ(20, 0, 10))),
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, -0.3, 9), Max = new XYZ(20, 0.3, 10) },
            }).Id;
            return doc;
        }

        [Fact]
        public void A_beam_over_a_column_is_cut_at_the_axis_or_at_both_faces()
        {
            var doc = Modelo(out ElementId viga);
            BeamTrimResult r = BeamTrimService.TrimEstribos(doc, new List<ElementId> { viga }, TrimMode.EjeColumna);
            Assert.Equal(1, r.Procesadas);
            // Cutting at the column axis (x 10) gives two pieces. Cutting at both faces (x 9.5 and
            // 10.5) gives three, with the middle piece inside the column.
            Assert.Equal(2, r.Piezas.Count);

            doc = Modelo(out viga);
            r = BeamTrimService.TrimEstribos(doc, new List<ElementId> { viga }, TrimMode.CaraColumna);
            Assert.Equal(3, r.Piezas.Count);
        }

        [Fact]
        public void A_beam_holding_rebar_is_left_whole()
        {
            var doc = Modelo(out ElementId viga);
            doc.Add(new Rebar { HostId = viga });

            // A Rebar whose HostId is the beam puts the beam under ConArmadura instead of
            // Procesadas, and no pieces are made.
            BeamTrimResult r = BeamTrimService.TrimEstribos(doc, new List<ElementId> { viga }, TrimMode.CaraColumna);
            Assert.Equal(0, r.Procesadas);
            Assert.Equal(1, r.ConArmadura);
            Assert.Empty(r.Piezas);
        }
    }
}
