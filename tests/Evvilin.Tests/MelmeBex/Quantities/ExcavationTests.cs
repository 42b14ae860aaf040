using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Addin.BrickPlacement;
using Autodesk.Revit.DB;
using ExcavationBuilder = Excavation.ExcavationBuilder;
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
    
        private static TriangleMesh2 FlatGround(double z)
        {
            var pts = new List<Vertex3D>();
            for (int i = 0; i <= 20; i++)
                for (int j = 0; j <= 20; j++)
                    pts.Add(new Vertex3D(i, j, z));
            return TriangleMesh2.FromScatteredPoints(pts);
        }

        private static Solid Box(double zMinM, double zMaxM) => new Solid
        {
            Volume = 1.0,
            BoundingBox = new BoundingBoxXYZ { Min = new XYZ(9 / 0.3048, 9 / 0.3048, zMinM / 0.3048), Max = new XYZ(11 / 0.3048, 11 / 0.3048, zMaxM / 0.3048) },
        };

        [Fact]
        public void OnlyStructureSolidsReachingBelowTheLevelledGroundAreCut()
        {
            var ground = FlatGround(0.0);
            // A footing under the ground goes to the host's half-space cut; a canopy above it, or a
            // solid off the mesh, has nothing to cut.
            Assert.NotNull(ExcavationBuilder.CutBelowSurface(Box(-1.5, 0.5), ground));
            Assert.Null(ExcavationBuilder.CutBelowSurface(Box(0.5, 3.0), ground));
            Assert.Null(ExcavationBuilder.CutBelowSurface(new Solid { Volume = 1.0, BoundingBox = new BoundingBoxXYZ { Min = new XYZ(100, 100, -5), Max = new XYZ(101, 101, 0) } }, ground));
        }

        [Fact]
        public void VoidFamiliesAreMadeFromTheTemplateAndLoadedThroughTheHost()
        {
            string carpeta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            try
            {
                var doc = new Document();
                doc.Application.FamilyTemplatePath = carpeta;
                var solidos = new List<Solid> { Box(-1.5, 0.0) };

                // Without the generic-model template no family can be made.
                Assert.Null(ExcavationBuilder.BuildFamilyGroups(doc, new Element(), solidos, out var sinPlantilla));
                Assert.Contains(carpeta, sinPlantilla);

                // With it, the void family is built and handed to the host to load (the stand-in loads nothing).
                File.WriteAllText(Path.Combine(carpeta, "Metric Generic Model.rft"), "");
                Assert.Null(ExcavationBuilder.BuildFamilyGroups(doc, new Element(), solidos, out var sinCargar));
                Assert.Contains(ExcavationBuilder.Prefijo, sinCargar);
            }
            finally { Directory.Delete(carpeta, true); }
        }

        [Fact]
        public void ATrenchIsBuiltByTheHostOnlyWhereGroundRisesAboveItsFloor()
        {
            var ground = FlatGround(0.0);
            var avisos = new List<string>();
            var buried = new Platform { Nombre = "Z-2", Elevation = 0.5 };
            var dug = new Platform { Nombre = "Z-1", Elevation = -1.5, TaludCorte = 0.0 };

            Assert.Null(ExcavationBuilder.BuildTrenchSolid(buried, Polygon2D.FromRectangle(9, 9, 11, 11), ground, 0.0, avisos));
            // The stand-in's extrusion is empty: the trench is asked of the host, and its empty answer is reported.
            Assert.Null(ExcavationBuilder.BuildTrenchSolid(dug, Polygon2D.FromRectangle(9, 9, 11, 11), ground, 0.0, avisos));
            Assert.Equal(2, avisos.Count);
            Assert.NotEqual(avisos[0].Replace("Z-2", ""), avisos[1].Replace("Z-1", ""));
        }

        // The earthworks log (ViewTemplateDefaults.Logger), started on a folder of its own; the lines it holds.
        private static Func<int> StartLog(string carpeta)
        {
            ViewTemplateDefaults.Logger.Shutdown();
            ViewTemplateDefaults.Logger.Initialize(new LoggerConfiguration { LogDirectory = carpeta });
            return () => Directory.GetFiles(carpeta).Sum(f => File.ReadAllLines(f).Length);
        }

        [Fact]
        public void ALoneLogEntryReachesTheFileWithoutWaitingForAnother()
        {
            string carpeta = Path.Combine(Path.GetTempPath(), "excav-log-" + Guid.NewGuid().ToString("N"));
            var lineas = StartLog(carpeta);
            try
            {
                ViewTemplateDefaults.Logger.Info("inicio");
                for (int i = 0; i < 60 && lineas() < 2; i++) Thread.Sleep(50);
                // The start entry and this one.
                Assert.Equal(2, lineas());
            }
            finally { ViewTemplateDefaults.Logger.Shutdown(); Directory.Delete(carpeta, true); }
        }

        [Fact]
        public void EntriesStillQueuedAtShutdownAreWritten()
        {
            string carpeta = Path.Combine(Path.GetTempPath(), "excav-log-" + Guid.NewGuid().ToString("N"));
            var lineas = StartLog(carpeta);
            try
            {
                for (int i = 0; i < 200; i++) ViewTemplateDefaults.Logger.Error("fallo " + i);
                ViewTemplateDefaults.Logger.Shutdown();
                // The start entry and the 200 errors, none lost with the queue.
                Assert.Equal(201, lineas());
            }
            finally { ViewTemplateDefaults.Logger.Shutdown(); Directory.Delete(carpeta, true); }
        }
    }
}
