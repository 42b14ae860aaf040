using System.Collections.Generic;
using Addin.BrickPlacement;
using ViewTemplateDefaults;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Quantities
{
    // The excavation job: the earthworks of a footing's footprint dug to its bottom level in flat ground.
    public class ExcavationTests
    {
        [Fact]
        public void FootingPitVolumeIsFootprintTimesDepth()
        {
            var pts = new List<Vertex3D>();
            for (int i = 0; i <= 20; i++)
                for (int j = 0; j <= 20; j++)
                    pts.Add(new Vertex3D(i, j, 0.0));
            var terrain = TriangleMesh2.FromScatteredPoints(pts);
            var site = new StructureSite { Nombre = "Z-1", CotaFondo = -1.5 };
            site.Huella.Add(Polygon2D.FromRectangle(9, 9, 11, 11));   // 2 x 2 m
            var soil = SoilParameters.CreateForSoil(SoilType.SueloCohesivo);
            soil.Sobreancho = 0;            // no working space around the footing
            soil.ProfundidadVertical = 2.0; // 1.5 m stays within vertical-wall depth: no trench slope

            var result = EarthworkCalculator.BuildEarthworks(terrain, new List<Platform>(), new List<StructureSite> { site }, soil);

            // 2 x 2 x 1.5 = 6 m³; the graded mesh steps the pit's edges, a few percent over.
            Assert.InRange(result.ExcavacionZanjas, 6.0, 6.6);
            Assert.Equal(result.ExcavacionZanjas, result.ExcavadoTotal, 6);
            Assert.Equal(0.0, result.CorteMasivo, 6);
            // Nothing buried: the pit is backfilled with all it gave.
            Assert.Equal(result.ExcavacionZanjas - result.VolumenEstructuraEnterrada, result.RellenoZanjas, 6);
        }
    }
}
