/*
 * Checks the live-sync element exporter against a small document holding one square floor built by
 * a helper. CreateContext makes the export settings and BuildGeometry turns one element into a
 * definition; the settings must exist before the element is exported. The first case reads the
 * settings' final scope and the definition's key, level, mesh parts, vertex frame and hash. The
 * second shows that BuildGeometry returns null and sets its out reason, which differs for a floor
 * with no geometry and a panel whose mesh is empty.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Budgeting;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Links
{
    /// <summary>The live link's element export: the model's elements become meshes grouped by material, in each element's own frame.</summary>
    public class LinksLiveSyncExportTests
    {
        /// <summary>
        /// Builds a 1 x 1 square at x 10..11, y 0..1 from two triangles sharing the diagonal a–c,
        /// and places the floor's location at corner a, its minimum x.
        /// </summary>
        private static Floor Losa(Document doc, BuiltInCategory categoria = (BuiltInCategory)(-2000032))
        {
            var malla = new Mesh();
            XYZ a = new XYZ(10, 0, 0), b = new XYZ(11, 0, 0), c = new XYZ(11, 1, 0), d = new XYZ(10, 1, 0);
            foreach (var v in new[] { a, b, c, d }) malla.Vertices.Add(v);
            malla.Triangles.Add(new MeshTriangle(a, b, c));
            malla.Triangles.Add(new MeshTriangle(a, c, d));
            return doc.Add(new Floor
            {
                Name = "Losa",
                Category = new Category { Id = new ElementId((long)categoria), Name = "Suelos" },
                Location = new LocationPoint(new XYZ(10, 0, 0)),
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(10, 0, 0), Max = new XYZ(11, 1, 0) },
                Geometry = new GeometryElement(new GeometryObject[] { malla })
            });
        }

        [Fact]
        public void A_floor_is_exported_as_one_mesh_part_in_its_own_frame_on_the_level_below_it()
        {
            var doc = new Document();
            // The levels at -0.5 and 10 lie on either side of the floor at z 0, so N1 is the level
            // below it.
            doc.Add(new Level { Name = "N1", Elevation = -0.5 });
            doc.Add(new Level { Name = "N2", Elevation = 10 });
            var losa = Losa(doc);

            // The current-view scope is asked for but no view is passed; the assertion below
            // expects the context to widen to the whole model.
            var ajustes = ElementExporter.CreateContext(doc, null, ExportScope.VistaActual, acero: false);
            var def = ElementExporter.BuildGeometry(ajustes, losa, out _);

            Assert.Equal(ExportScope.ModeloCompleto, ajustes.Alcance);       // no view: the whole model
            Assert.NotNull(def);
            Assert.Equal(ElementExporter.GetUniqueKey(losa), def!.Id);
            Assert.Equal("N1", def.Nivel);
            var parte = Assert.Single(def.Malla.Partes);
            Assert.Equal(4, parte.Vertices);                                 // the shared corners are one vertex each
            // Every third value is an x coordinate; in world terms these would be 10 or more, so
            // non-negative values show coordinates taken from the floor's point at x 10.
            Assert.All(Enumerable.Range(0, 4), i => Assert.True(parte.V[3 * i] >= -1e-9));   // relative to the floor's point
            Assert.Equal(def.Malla.ComputeHash(), def.GeometryData);
        }

        [Fact]
        public void An_empty_geometry_gives_no_definition_and_says_so()
        {
            var doc = new Document();
            var losa = Losa(doc);
            // The geometry is replaced after the helper has added the floor, so the element exists
            // but yields nothing to export.
            losa.Geometry = new GeometryElement();
            Assert.Null(ElementExporter.BuildGeometry(ElementExporter.CreateContext(doc, null, ExportScope.ModeloCompleto, false), losa, out var motivo));
            Assert.Equal(SkipReason.SinGeometria, motivo);

            // The panel copies the floor's category and location, and its geometry holds one mesh
            // with no triangles. It therefore reports PanelVacio rather than SinGeometria.
            var panel = doc.Add(new Panel { Category = losa.Category, Location = losa.Location, Geometry = new GeometryElement(new GeometryObject[] { new Mesh() }) });
            Assert.Null(ElementExporter.BuildGeometry(ElementExporter.CreateContext(doc, null, ExportScope.ModeloCompleto, false), panel, out motivo));
            Assert.Equal(SkipReason.PanelVacio, motivo);
        }
    }
}
