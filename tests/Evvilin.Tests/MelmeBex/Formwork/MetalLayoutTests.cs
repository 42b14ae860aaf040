/*
 * Checks RepartoModular, which splits a length either into catalogue panel lengths plus one filler
 * (Repartir) or into equal pieces under a maximum (Completo). It also checks one private step of
 * MotorMetal, Tabicas, reached through reflection. The test sets the private writer and _materials
 * fields by hand, invokes the method, and then reads the private _lotes dictionary.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Helpers.EncofraMetal;
using MelmeBex.Helpers.EncofraModelado;
using MelmeBex.Models.EncofraMetal;
using MelmeBex.Models.EncofraModelado;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Formwork
{
    // The metal formwork module layout along a wall: the fewest catalogue panels, the rest as a filler.
    public class MetalLayoutTests
    {
        [Fact]
        public void WallLengthIsCoveredByFewestPanelsAndOneFiller()
        {
            // For 5.25 with panels of 0.90, 0.60 and 0.30, five 0.90 panels make 4.50 and one 0.60
            // panel makes 5.10. That is six panels, fewer than any other mix reaching 5.10, and
            // the 0.15 left over becomes the filler.
            var tramos = RepartoModular.Repartir(5.25, new[] { 0.90, 0.60, 0.30 }, 0.15);
            Assert.Equal(5.25, tramos.Sum(t => t.Largo), 6);
            Assert.Equal(6, tramos.Count(t => !t.Compensador));
            var filler = Assert.Single(tramos, t => t.Compensador);
            Assert.Equal(0.15, filler.Largo, 6);
            // Panels run end to end from the start of the wall.
            for (int i = 1; i < tramos.Count; i++) Assert.Equal(tramos[i - 1].Hasta, tramos[i].Desde, 6);
        }

        [Fact]
        public void ExactMultipleNeedsNoFiller()
        {
            // 2.70 is exactly three 0.90 panels, so no filler is added.
            var tramos = RepartoModular.Repartir(2.70, new[] { 0.90, 0.60 }, 0.15);
            Assert.Equal(3, tramos.Count);
            Assert.All(tramos, t => { Assert.False(t.Compensador); Assert.Equal(0.90, t.Largo, 6); });
        }

        [Fact]
        public void NothingUsableGivesNoPieces()
        {
            // A length of 0.002 yields no pieces, and a NaN length yields none instead of
            // throwing.
            Assert.Empty(RepartoModular.Repartir(0.002, new[] { 0.90 }, 0.15));
            Assert.Empty(RepartoModular.Repartir(double.NaN, new[] { 0.90 }, 0.15));
        }

        [Fact]
        public void EvenSplitStaysUnderTheMaximum()
        {
            // Split 5.0 into pieces of at most 2.4: two pieces of 2.5 would exceed the limit, so
            // the split gives three pieces of about 1.667.
            var tramos = RepartoModular.Completo(5.0, 2.4);
            Assert.Equal(3, tramos.Count);
            Assert.All(tramos, t => Assert.True(t.Largo <= 2.4 + 1e-9));
            Assert.Equal(5.0, tramos.Sum(t => t.Largo), 6);
        }

        [Fact]
        public void ParallelRisersFacingMinusXHangFromOneStringer()
        {
            // A stair's risers (MotorMetal.Tabicas): two 1.00 × 0.18 m risers one step apart, both
            // facing -X, read from the model with a trace of Y in their normals, once + and once -.
            var doc = new Document();
            var motor = new MotorMetal(new UIApplication(new Application()) { ActiveUIDocument = new UIDocument(doc) },
                new OpcionesMetal { Modulo = ModuloMetal.Escalera });
            // Sets a private instance field by name. If the field is renamed, GetField returns
            // null and the call throws a NullReferenceException.
            void Campo(string nombre, object valor) => typeof(MotorMetal).GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(motor, valor);
            Campo("writer", new EscritorMetal(doc, ModuloMetal.Escalera));
            Campo("_materials", new MaterialesMetal(doc, FamiliaPanel.Panelon, ColorPanel.Azul));
            var host = LinkedElementContext.FromHost(doc.Add(new Element()));
            CaraMetal Tabica(int i, double ny)
            {
                // Normalizing (-1, ±1e-9, 0) leaves the normal essentially -X. The tiny Y of
                // opposite sign on the two risers checks that they are still taken as parallel.
                var n = new XYZ(-1, ny, 0).Normalize();
                var cara = new EncofraCara(new PlanarFace(), null, host.Element, null, null, "", EncofraCategoria.Escaleras, EncofraTipoCara.Lateral, n, 1.9);
                // Each step moves the frame origin 0.25 m back in X and 0.18 m up, converted to
                // feet. The frame axes are the normal crossed with Z, Z itself, and the normal.
                var marco = new Marco(new XYZ(-i * 0.25 / 0.3048, 0, i * 0.18 / 0.3048), n.CrossProduct(XYZ.BasisZ), XYZ.BasisZ, n);
                return new CaraMetal(cara, host, marco, Region2D.Rectangulo(0, 0, 1.00, 0.18), i);
            }

            // Tabicas is private, so it is found by name and invoked with the two risers.
            typeof(MotorMetal).GetMethod("Tabicas", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(motor, new object[] { new List<CaraMetal> { Tabica(0, 1e-9), Tabica(1, -1e-9) } });

            // Each riser's hanger to the shared stringer goes into the lot of brackets.
            var lotes = (IDictionary)typeof(MotorMetal).GetField("_lotes", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(motor);
            // Only the presence of the Escuadra key is checked, not how many pieces it holds.
            Assert.True(lotes.Contains(PiezaMetal.Escuadra));
        }
    }
}
