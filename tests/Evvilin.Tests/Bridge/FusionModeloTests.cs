/*
 * Drives the merge of a Revit package into a CSi model end to end, going only by counts and names
 * read back through the model's own API. Packages go through Serialize and Deserialize before
 * Aplicar, as they would when sent from Revit. The main fact applies a first package to a fresh
 * cSapModel, then builds a second FusionModelo on that same model to compare and apply a changed
 * package. Each fact calls Preparar before Aplicar. The other facts check adoption of an unnamed
 * frame, model locking, steel profile fallback, story building, R-prefixed names and wall load
 * placement.
 */
using System;
using System.Linq;
using CSiAPIv1;
using Evvilin.Bridge;
using RenneNix;
using Xunit;

namespace Evvilin.Tests.Bridge
{
    /// <summary>The ETABS plug-in merges the structure sent from Revit into the open model, again and again without duplicates.</summary>
    public class FusionModeloTests
    {
        /// <summary>
        /// Depth and width are always 0.6 and 0.3, so frames differ only by id, ends and section.
        /// </summary>
        private static BridgeFrame Barra(long id, double x1, double y1, double z1, double x2, double y2, double z2, string seccion)
            => new BridgeFrame { Id = id, X1 = x1, Y1 = y1, Z1 = z1, X2 = x2, Y2 = y2, Z2 = z2, Section = seccion, Depth = 0.6, Width = 0.3 };

        /// <summary>As the package travels: written by Revit, read back by the plug-in.</summary>
        private static BridgeModel Viaja(BridgeModel m) => BridgeModel.Deserialize(BridgeModel.Serialize(m));

        /// <summary>
        /// Two columns rise from z 0 to 3 at x 0 and x 5, a beam joins their tops, and a 5 by 4
        /// slab lies at z 3. The load carries id 10, the same as the slab.
        /// </summary>
        private static BridgeModel Primero()
        {
            var m = new BridgeModel();
            m.Niveles.Add(("Base", 0.0));
            m.Niveles.Add(("Piso 1", 3.0));
            // Three levels make two stories, one between each pair, so the first fact expects
            // Pisos to be 2.
            m.Niveles.Add(("Piso 2", 6.0));
            m.Frames.Add(Barra(1, 0, 0, 0, 0, 0, 3, "C40x40"));
            m.Frames.Add(Barra(2, 0, 0, 3, 5, 0, 3, "V30x60"));
            m.Frames.Add(Barra(3, 5, 0, 0, 5, 0, 3, "C40x40"));
            m.Areas.Add(new BridgeArea { Id = 10, X = new[] { 0.0, 5, 5, 0 }, Y = new[] { 0.0, 0, 4, 4 }, Z = new[] { 3.0, 3, 3, 3 }, Thickness = 0.2 });
            m.Cargas.Add(new CargaPuente { Id = 10, Patron = "CV", Valor = 1.96 });
            return m;
        }

        /// <summary>
        /// Each frame sets up one case for Comparar. This package holds no levels or loads.
        /// </summary>
        private static BridgeModel Segundo()
        {
            var m = new BridgeModel();
            m.Frames.Add(Barra(1, 0, 1, 0, 0, 1, 3, "C40x40"));   // moved
            m.Frames.Add(Barra(2, 0, 0, 3, 5, 0, 3, "V30x70"));   // other section
            m.Frames.Add(Barra(3, 5, 0, 3, 5, 0, 0, "C40x40"));   // same, ends swapped
            m.Frames.Add(Barra(4, 5, 0, 3, 5, 4, 3, "V30x60"));   // new
            m.Deleted.Add(10);                                    // slab deleted in Revit
            return m;
        }

        /// <summary>
        /// GetNameList fills the count and names through ref parameters. Sorting the names lets the
        /// assertions ignore the model's order.
        /// </summary>
        private static string[] Barras(cSapModel modelo)
        {
            int n = 0; string[] nombres = Array.Empty<string>();
            modelo.FrameObj.GetNameList(ref n, ref nombres);
            return nombres.OrderBy(x => x).ToArray();
        }

        private static double[] Coordenadas(cSapModel modelo, string punto)
        {
            double x = 0, y = 0, z = 0;
            modelo.PointObj.GetCoordCartesian(punto, ref x, ref y, ref z);
            return new[] { x, y, z };
        }

        [Fact]
        public void SecondModelMergesIntoTheFirst()
        {
            var modelo = new cSapModel();

            var primera = new FusionModelo(modelo, etabs: true);
            Assert.Equal(FusionModelo.Estado.Creado, primera.Preparar());
            primera.Aplicar(Viaja(Primero()));
            // Four objects are created: three frames and one slab.
            Assert.Equal(4, primera.Creados);
            Assert.Equal(0, primera.Fallidos);
            Assert.Equal(2, primera.Pisos);
            Assert.Equal(2, primera.Apoyos);              // the two column feet at the lowest elevation
            Assert.Equal(1, primera.LosasConDiafragma);
            Assert.Equal(1, primera.Cargas);

            // This is a new merger on the model the first one filled, so it must find the earlier
            // objects by name.
            var segunda = new FusionModelo(modelo, etabs: true);
            var dif = segunda.Comparar(Viaja(Segundo()));
            Assert.Equal((1, 1, 1, 1, 1), (dif.Nuevos, dif.Movidos, dif.OtraSeccion, dif.SinCambio, dif.Quitados));
            Assert.True(dif.TocaLoExistente);
            Assert.Equal("1 nuevos, 1 movidos, 1 con otra sección, 1 borrados en Revit · 1 iguales", dif.Resumen);

            // Preparar gave Creado on the fresh model and gives Listo once objects exist.
            Assert.Equal(FusionModelo.Estado.Listo, segunda.Preparar());
            segunda.Aplicar(Viaja(Segundo()));
            // Actualizados is 3, one for each of frames 1 to 3 already in the model. The frame
            // Comparar counted as unchanged is counted here too. Quitados 1 is slab 10.
            Assert.Equal((1, 3, 1, 0), (segunda.Creados, segunda.Actualizados, segunda.Quitados, segunda.Fallidos));

            Assert.Equal(new[] { "R1", "R2", "R3", "R4" }, Barras(modelo));
            int na = 0; string[] areas = Array.Empty<string>();
            modelo.AreaObj.GetNameList(ref na, ref areas);
            // The slab named in Deleted has left the model, so no area remains.
            Assert.Empty(areas);
            string p1 = "", p2 = "", seccion = "", auto = "";
            modelo.FrameObj.GetPoints("R1", ref p1, ref p2);
            // R1 now ends at the moved coordinates from Segundo, y 1 instead of y 0.
            Assert.Equal(new[] { 0.0, 1, 0 }, Coordenadas(modelo, p1));
            Assert.Equal(new[] { 0.0, 1, 3 }, Coordenadas(modelo, p2));
            modelo.FrameObj.GetSection("R2", ref seccion, ref auto);
            Assert.Equal("V30x70", seccion);
        }

        [Fact]
        public void UnnamedFrameWithTheSameEndsIsAdoptedNotDuplicated()
        {
            var modelo = new cSapModel();
            var fusion = new FusionModelo(modelo, etabs: true);
            fusion.Preparar();
            string nombre = "";
            // This frame gets a name from the model, not an R name. Its ends match frame 7
            // reversed.
            modelo.FrameObj.AddByCoord(0, 0, 0, 0, 0, 3, ref nombre, "C40x40");

            var m = new BridgeModel();
            m.Frames.Add(Barra(7, 0, 0, 3, 0, 0, 0, "C40x40"));
            fusion.Aplicar(m);

            // The existing frame is taken over and renamed R7 instead of a second frame being
            // added.
            Assert.Equal((0, 1), (fusion.Creados, fusion.Adoptados));
            Assert.Equal(new[] { "R7" }, Barras(modelo));
        }

        [Fact]
        public void LockedModelWithObjectsIsLeftAloneAndAnEmptyOneIsUnlocked()
        {
            var modelo = new cSapModel();
            var fusion = new FusionModelo(modelo, etabs: true);
            fusion.Preparar();
            modelo.SetModelIsLocked(true);
            // With no objects in the model, Preparar lifts the lock and returns Desbloqueado. Once
            // a frame exists, a locked model stays locked.
            Assert.Equal(FusionModelo.Estado.Desbloqueado, fusion.Preparar());
            Assert.False(modelo.GetModelIsLocked());

            string nombre = "";
            modelo.FrameObj.AddByCoord(0, 0, 0, 1, 0, 0, ref nombre, "V");
            modelo.SetModelIsLocked(true);
            Assert.Equal(FusionModelo.Estado.Bloqueado, fusion.Preparar());
            Assert.True(modelo.GetModelIsLocked());
        }

        [Fact]
        public void WithoutAModelEverythingCountsAsNew()
        {
            // No Preparar or Aplicar runs here, so the empty model matches nothing. The summary
            // still counts the one load.
            var dif = new FusionModelo(new cSapModel(), etabs: true).Comparar(Primero());
            Assert.Equal(4, dif.Nuevos);
            Assert.False(dif.TocaLoExistente);
            Assert.Equal("4 nuevos, 1 cargas", dif.Resumen);
        }

        [Fact]
        public void SteelProfileMissingFromTheCataloguesFallsBackToARectangle()
        {
            var modelo = new cSapModel();
            var fusion = new FusionModelo(modelo, etabs: true);
            fusion.Preparar();
            var m = new BridgeModel();
            var b = Barra(5, 0, 0, 3, 4, 0, 3, "W14X90");
            b.PerfilAcero = true;
            m.Frames.Add(b);
            fusion.Aplicar(m);

            // The unknown profile still yields a frame, so Creados is 1, and it is also counted in
            // Fallidos. A section named W14X90 is created for it.
            Assert.Equal((1, 1), (fusion.Creados, fusion.Fallidos));
            Assert.Contains("perfil W14X90", fusion.Resumen);
            int n = 0; string[] secciones = Array.Empty<string>();
            modelo.PropFrame.GetNameList(ref n, ref secciones);
            Assert.Contains("W14X90", secciones);
        }

        [Fact]
        public void StoriesStartAtTheLowestLevelAndSkipLevelsCloserThanAMillimetre()
        {
            // Levels sort from Base at 0. The level at 3.0005 is within a millimetre of 3.0 and is
            // skipped. "n1" collides with "N1" and becomes n1_2. Heights are 3.0 - 0 = 3.0 and 6.2
            // - 3.0 = 3.2. A single level gives no valid stories.
            var p = PisosCsi.Desde(new[] { ("N1", 3.0), ("Base", 0.0), ("N1", 3.0005), ("n1", 6.2) });
            Assert.Equal(new[] { "N1", "n1_2" }, p.Nombres);
            Assert.Equal(3.0, p.Alturas[0], 9);
            Assert.Equal(3.2, p.Alturas[1], 9);
            Assert.False(PisosCsi.Desde(new[] { ("Solo", 1.0) }).Validos);
        }

        [Fact]
        public void ObjectNamesCarryTheRevitId()
        {
            Assert.Equal("R42", BridgeModel.ObjectName(42));
            // The R prefix is read in either case. A negative number or a missing prefix gives 0.
            Assert.Equal(42, BridgeModel.IdFromName("r42"));
            Assert.Equal(0, BridgeModel.IdFromName("R-4"));
            Assert.Equal(0, BridgeModel.IdFromName("42"));
        }

        [Fact]
        public void WallLoadLiesOnTheStretchOfBeamBelowIt()
        {
            // Desde and Hasta are fractions of the beam's length. The wall runs from x 1 to 3.5
            // along a beam 5 long, so 1/5 = 0.2 and 3.5/5 = 0.7. The wall lies 0.1 off the axis,
            // within the last argument, 0.2.
            var tramo = CargasE020.TramoSobreViga(0, 0, 5, 0, 1, 0.1, 3.5, 0.1, 0.2);
            Assert.Equal(0.2, tramo.Value.Desde, 9);
            Assert.Equal(0.7, tramo.Value.Hasta, 9);
            Assert.Null(CargasE020.TramoSobreViga(0, 0, 5, 0, 1, 1, 3.5, 1, 0.2));   // too far from the axis
            Assert.Null(CargasE020.TramoSobreViga(0, 0, 5, 0, 1, 0, 1, 3, 0.2));     // across the beam
        }
    }
}
