using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Commands.PuenteVersiones;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Links
{
    /// <summary>The version bridge's geometry conversion (PuenteGeometria): element meshes to package meshes and back, curves both ways.</summary>
    public class LinksVersionBridgeTests
    {
        private readonly Document _doc = new Document { Title = "Puente" };

        private static Mesh Malla(params XYZ[][] triangulos)
        {
            var m = new Mesh();
            foreach (var t in triangulos) m.Triangles.Add(new MeshTriangle(t[0], t[1], t[2]));
            return m;
        }

        private Element ConGeometria(params GeometryObject[] objetos) =>
            _doc.Add(new Element { Geometry = new GeometryElement(objetos) });

        [Fact]
        public void Version_bridge_turns_an_elements_mesh_into_one_package_mesh_per_material_and_back_into_triangles()
        {
            var hormigon = _doc.Add(new Material { Name = "Hormigón" });
            XYZ a = new XYZ(0, 0, 0), b = new XYZ(2, 0, 0), c = new XYZ(2, 1, 0), d = new XYZ(0, 1, 0);
            var losa = Malla(new[] { a, b, c }, new[] { a, c, d });
            losa.MaterialElementId = hormigon.Id;
            var sinMaterial = Malla(new[] { new XYZ(0, 0, 3), new XYZ(1, 0, 3), new XYZ(0, 1, 3) });

            List<MallaDto> mallas = PuenteGeometria.Mallas(ConGeometria(losa, sinMaterial));

            Assert.Equal(2, mallas.Count);
            var delHormigon = mallas.Single(m => m.Material == "Hormigón");
            Assert.Equal(4 * 3, delHormigon.Vertices.Count);                 // the shared edge's two corners are stored once
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, delHormigon.Triangles);
            Assert.False(delHormigon.Cerrada);
            Assert.Null(mallas.Single(m => m != delHormigon).Material);

            var caras = PuenteGeometria.Triangulos(delHormigon);
            Assert.Equal(2, caras.Count);
            Assert.True(caras[0][1].IsAlmostEqualTo(b) && caras[1][2].IsAlmostEqualTo(d));

            var linea = PuenteGeometria.Curvas(PuenteGeometria.Curva(Line.CreateBound(a, c))).Single();
            Assert.True(linea.GetEndPoint(0).IsAlmostEqualTo(a) && linea.GetEndPoint(1).IsAlmostEqualTo(c));
        }

        [Fact]
        public void Points_closer_than_five_decimals_merge_degenerate_triangles_and_light_sources_are_left_out()
        {
            var luz = _doc.Add(new GraphicsStyle { GraphicsStyleCategory = new Category { Id = new ElementId(BuiltInCategory.OST_LightingFixtureSource) } });
            var foco = Malla(new[] { new XYZ(5, 5, 5), new XYZ(6, 5, 5), new XYZ(5, 6, 5) });
            foco.GraphicsStyleId = luz.Id;
            // The second corner lies 1e-6 ft from the first: both round to the same vertex, so the triangle collapses.
            var astilla = Malla(new[] { new XYZ(1, 1, 0), new XYZ(1.000001, 1, 0), new XYZ(1, 2, 0) });

            Assert.Null(PuenteGeometria.Mallas(ConGeometria(foco, astilla)));
            Assert.Null(PuenteGeometria.MallasDe(_doc, null));
        }

        [Fact]
        public void Local_meshes_go_to_the_model_through_origin_and_axes_and_curves_drop_short_pieces()
        {
            var local = new List<MallaDto> { new MallaDto { Vertices = new List<double> { 1, 0, 0, 0, 2, 0 }, Triangles = new List<int> { 0, 1, 0 } } };
            // Origin (10,20,0), X along world Y, Y along world -X, Z up: a quarter turn.
            double[] t = { 10, 20, 0, 0, 1, 0, -1, 0, 0, 0, 0, 1 };

            var mundo = PuenteGeometria.AlMundo(local, t).Single();

            Assert.Equal(new double[] { 10, 21, 0, 8, 20, 0 }, mundo.Vertices);
            Assert.Same(local[0].Triangles, mundo.Triangles);

            // A polyline gives one line per pair; a piece under 0.00256 ft is dropped and z replaces the height.
            var poli = new CurvaDto { Kind = "P", Points = { new double[] { 0, 0, 0 }, new double[] { 1, 0, 0 }, new double[] { 1.001, 0, 0 }, new double[] { 1.001, 1, 0 } } };
            var lineas = PuenteGeometria.Curvas(poli, 4);
            Assert.Equal(2, lineas.Count);
            Assert.All(lineas, l => Assert.Equal(4, l.GetEndPoint(0).Z));
            // A line record with a missing point falls to the polyline branch, which has no pair of points to join.
            Assert.Empty(PuenteGeometria.Curvas(new CurvaDto { Kind = "L", Points = { new double[] { 0, 0, 0 } } }));
        }
    }
}
