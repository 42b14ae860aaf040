using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Helpers.EncofraModelado;
using MelmeBex.Models.EncofraModelado;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Formwork
{
    // The modeller's first step: which faces of a column, a beam and a slab take formwork, and their
    // contact area, read from a stand-in element whose solid holds six known planar faces.
    public class FormworkFacesTests
    {
        private const double M2 = 0.09290304; // ft² to m²

        // A box of dx × dy × dz feet from the origin, with its six faces and its edges at both levels.
        internal static Element Caja(double dx, double dy, double dz)
        {
            var solid = new Solid { Volume = dx * dy * dz };
            void Cara(XYZ n, XYZ o, double area) => solid.Faces.Append(new PlanarFace { FaceNormal = n, Origin = o, Area = area });
            Cara(new XYZ(1, 0, 0), new XYZ(dx, 0, 0), dy * dz);
            Cara(new XYZ(-1, 0, 0), XYZ.Zero, dy * dz);
            Cara(new XYZ(0, 1, 0), new XYZ(0, dy, 0), dx * dz);
            Cara(new XYZ(0, -1, 0), XYZ.Zero, dx * dz);
            Cara(new XYZ(0, 0, 1), new XYZ(0, 0, dz), dx * dy);
            Cara(new XYZ(0, 0, -1), XYZ.Zero, dx * dy);
            foreach (double z in new[] { 0.0, dz })
                solid.Edges.Append(new Edge { Curve = Line.CreateBound(new XYZ(0, 0, z), new XYZ(dx, 0, z)) });
            var doc = new Document();
            return doc.Add(new Element { Geometry = new GeometryElement(new GeometryObject[] { solid }) });
        }

        private static double AreaM2(Element e, EncofraCategoria categoria, out EncofraTipoCara[] tipos)
        {
            var caras = EncofraCaras.DeElemento(LinkedElementContext.FromHost(e), categoria, "", out _);
            tipos = caras.Select(c => c.Tipo).OrderBy(t => t).ToArray();
            return caras.Sum(c => c.AreaPies2) * M2;
        }

        [Fact]
        public void ColumnIsFormedOnItsFourSidesOnly()
        {
            // 0.40 × 0.40 × 3.00 m column: 4 × 0.40 × 3.00 = 4.8 m²; it stands on its base and has no slab on top.
            double a = 0.40 / 0.3048, h = 3.00 / 0.3048;
            double area = AreaM2(Caja(a, a, h), EncofraCategoria.Columnas, out var tipos);
            Assert.Equal(4.8, area, 3);
            Assert.All(tipos, t => Assert.Equal(EncofraTipoCara.Lateral, t));
        }

        [Fact]
        public void BeamIsFormedOnItsSidesAndBottom()
        {
            // 5.00 m × 0.25 m × 0.50 m beam: sides 2 × 5.00 × 0.50, ends 2 × 0.25 × 0.50, bottom 5.00 × 0.25.
            double l = 5.00 / 0.3048, b = 0.25 / 0.3048, h = 0.50 / 0.3048;
            double area = AreaM2(Caja(l, b, h), EncofraCategoria.Vigas, out var tipos);
            Assert.Equal(5.0 + 0.25 + 1.25, area, 3);
            Assert.Equal(1, tipos.Count(t => t == EncofraTipoCara.Fondo));
            Assert.DoesNotContain(EncofraTipoCara.Superior, tipos);
        }

        [Fact]
        public void SlabIsFormedOnItsSoffitAndEdges()
        {
            // 4.00 × 3.00 × 0.20 m slab: soffit 12 m² and edges 2 × (4 + 3) × 0.20 = 2.8 m²; its top is poured free.
            double x = 4.00 / 0.3048, y = 3.00 / 0.3048, t = 0.20 / 0.3048;
            double area = AreaM2(Caja(x, y, t), EncofraCategoria.Suelos, out var tipos);
            Assert.Equal(12.0 + 2.8, area, 3);
            Assert.DoesNotContain(EncofraTipoCara.Superior, tipos);
        }
    }
}
