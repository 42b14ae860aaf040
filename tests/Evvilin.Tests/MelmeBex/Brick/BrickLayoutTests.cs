using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Addin.BrickPlacement;
using App.Resources;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MelmeBex.Models.Ladrillo;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Brick
{
    // The brick slab job as LadrilloWindow runs it: a BrickLayout for the picked floor, built by
    // BrickPlacementHandler's external event with the host application set.
    public class BrickLayoutTests
    {
        private const double Ft = 3.280839895013123;

        private static (Document, Floor, BoundingBoxXYZ) Slab(double largo, double ancho, double espesor)
        {
            var doc = new Document();
            var nivel = Level.Create(doc, 0);
            var losa = Floor.Create(doc, new List<CurveLoop>(), ElementId.InvalidElementId, nivel.Id);
            losa.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, -espesor * Ft), Max = new XYZ(largo * Ft, ancho * Ft, 0) };
            return (doc, losa, losa.BoundingBox);
        }

        private static TipoLadrillo Arcilla() => CatalogoLadrillo.DeFabrica().Por("LT_ARCILLA");

        private static SlabRebarSettings Settings() => new SlabRebarSettings
        {
            DireccionViguetas = DirectionSettings.EjeX, BrickLength = 0.30, BrickWidth = 0.30, BrickHeight = 0.15, JoistSpacing = 0.10
        };

        private static Family LoadBrickFamily(Document doc, TipoLadrillo tipo)
        {
            var familia = doc.Add(new Family { Name = BrickFamilyBuilder.PrefixedFamilyName(tipo) });
            doc.Add(new FamilySymbol { Name = "h15", Family = familia });
            return familia;
        }

        [Fact]
        public void LayoutLaysTheBricksOfAFlatSlab()
        {
            var (doc, losa, caja) = Slab(4.0, 3.0, 0.20);
            var tipo = Arcilla();
            var familia = LoadBrickFamily(doc, tipo);
            // As BrickPlacementHandler runs its placer (its completion goes through WPF, so the
            // handler itself can't run here).
            var layout = new BrickLayout(doc, losa, caja, Settings(), tipo) { UIApplication = new UIApplication(new Application()) };

            PlacementReport informe = layout.BuildSlab();

            // 4 × 3 m with 0.30 bricks and 0.10 joists along x: 8 rows of 14 = 112 pieces; the
            // last row (0.20 wide) and the last column (0.10 long) are edge pieces, 14 + 7.
            Assert.True(informe.Success, informe.ErrorMessage);
            Assert.Equal(112, layout.GetPieceCount());
            Assert.Equal(112, informe.BricksPlaced);
            Assert.Equal(21, informe.BricksCut);
            Assert.Equal(112, new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Count());
            // The narrower last row gets one cut-to-width type of the brick family.
            Assert.Equal(2, familia.GetFamilySymbolIds().Count);
        }

        [Fact]
        public void LayingASlabAgainKeepsTheBarsOfAnotherSlab()
        {
            var (doc, losa, caja) = Slab(4.0, 3.0, 0.20);
            var tipo = Arcilla();
            LoadBrickFamily(doc, tipo);
            // Another slab, 10 m away, already holds a positive bar with the layout's mark.
            var otra = Floor.Create(doc, new List<CurveLoop>(), ElementId.InvalidElementId, losa.LevelId);
            otra.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(14 * Ft, 0, -0.20 * Ft), Max = new XYZ(18 * Ft, 3 * Ft, 0) };
            var barra = doc.Add(new Rebar { HostId = otra.Id });
            var marca = new Parameter { Id = new ElementId(BuiltInParameter.ALL_MODEL_MARK), StorageType = StorageType.String };
            marca.Set(StringTable.GetString5247());
            barra.Parameters.Add(marca);

            PlacementReport informe = new BrickLayout(doc, losa, caja, Settings(), tipo) { UIApplication = new UIApplication(new Application()) }.BuildSlab();

            Assert.True(informe.Success, informe.ErrorMessage);
            Assert.NotNull(doc.GetElement(barra.Id));
        }

        [Fact]
        public void WithoutTheHostApplicationOrTheBrickFamilyNothingIsPlaced()
        {
            var (doc, losa, caja) = Slab(4.0, 3.0, 0.20);
            var tipo = Arcilla();

            // No UI application: the run stops before the transaction group.
            var sinUi = new BrickLayout(doc, losa, caja, Settings(), tipo).BuildSlab();
            Assert.False(sinUi.Success);
            Assert.False(string.IsNullOrEmpty(sinUi.ErrorMessage));

            // No brick family loaded: the report names the family it looked for.
            var sinFamilia = new BrickLayout(doc, losa, caja, Settings(), tipo) { UIApplication = new UIApplication(new Application()) }.BuildSlab();
            Assert.False(sinFamilia.Success);
            Assert.EndsWith(BrickFamilyBuilder.PrefixedFamilyName(tipo), sinFamilia.ErrorMessage);
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)));
        }

        [Theory]
        [InlineData(0.4, 3.0)]
        [InlineData(60.0, 3.0)]
        public void SlabsTooSmallOrTooLargeAreRefused(double largo, double ancho)
        {
            var (doc, losa, caja) = Slab(largo, ancho, 0.20);
            Assert.Throws<ArgumentException>(() => new BrickLayout(doc, losa, caja, Settings(), Arcilla()));
        }

        [Fact]
        public void ContinuityOfALoneSlabIsRefusedForWantOfNeighbours()
        {
            var (doc, losa, caja) = Slab(4.0, 3.0, 0.20);

            ContinuityOptions solo = BrickLayout.Generate(doc, losa, caja, DirectionSettings.EjeX);
            Assert.False(solo.Continuo);
            Assert.Equal(MotivoContinuo.SinVecinos, solo.Motivo);

            // A failure while building the layout gives empty options (no reason).
            ContinuityOptions fallo = BrickLayout.Generate(doc, null, caja, DirectionSettings.EjeX);
            Assert.False(fallo.Continuo);
            Assert.Null(fallo.Motivo);
        }

        [Fact]
        public void AutomaticDirectionRunsTheJoistsBetweenTheBeams()
        {
            var s = Settings();
            s.DireccionViguetas = DirectionSettings.Automatica;

            // No supports: the joists cross the longest edge, along y. Rows every 0.40 m across x
            // (10), columns every 0.30 m along y (10).
            var (doc0, losa0, caja0) = Slab(4.0, 3.0, 0.20);
            Assert.Equal(100, new BrickLayout(doc0, losa0, caja0, s, Arcilla()).GetPieceCount());

            // Two 0.25 × 0.50 beams under the short edges (along y): the joists span between them,
            // along x, as with EjeX (112 pieces).
            var (doc, losa, caja) = Slab(4.0, 3.0, 0.20);
            foreach (double x in new[] { 0.0, 4.0 })
            {
                var viga = doc.Add(new FamilyInstance
                {
                    Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralFraming) },
                    StructuralType = Autodesk.Revit.DB.Structure.StructuralType.Beam,
                    Location = new LocationCurve(Line.CreateBound(new XYZ(x * Ft, 0, -0.20 * Ft), new XYZ(x * Ft, 3.0 * Ft, -0.20 * Ft)))
                });
                viga.BoundingBox = new BoundingBoxXYZ { Min = new XYZ((x - 0.125) * Ft, 0, -0.70 * Ft), Max = new XYZ((x + 0.125) * Ft, 3.0 * Ft, -0.20 * Ft) };
            }
            Assert.Equal(112, new BrickLayout(doc, losa, caja, s, Arcilla()).GetPieceCount());
        }

        [Fact]
        public void StartingTheLogBesideALogOlderThanThirtyDaysWritesOneHeader()
        {
            // The layout's log (Logger2) starts again for a new session while a log last written
            // 40 days ago lies in its folder.
            FieldInfo Campo(string nombre) => typeof(Logger2).GetField(nombre, BindingFlags.NonPublic | BindingFlags.Static);
            Logger2.Initialize();
            string ruta = (string)Campo("_logPath").GetValue(null);
            string viejo = Path.Combine(Path.GetDirectoryName(ruta), "AH_" + Guid.NewGuid().ToString("N") + ".log");
            File.WriteAllText(viejo, "");
            File.SetLastWriteTime(viejo, DateTime.Now.AddDays(-40));
            lock (Campo("_lock").GetValue(null))
            {
                ((StreamWriter)Campo("_logWriter").GetValue(null))?.Dispose();
                Campo("_logWriter").SetValue(null, null);
                Campo("_initialized").SetValue(null, false);
            }
            int Cabeceras() => File.ReadAllText(ruta).Split(new[] { "NUEVA SESIÓN" }, StringSplitOptions.None).Length - 1;
            int antes = Cabeceras();

            Logger2.Initialize();

            Assert.False(File.Exists(viejo));
            Assert.Equal(antes + 1, Cabeceras());
        }
    }
}
