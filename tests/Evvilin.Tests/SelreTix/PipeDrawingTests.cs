/*
 * Tests drawing a pipe run one segment at a time with DrainVent.PipeSizing. EquipoADatos reads an
 * equipment element into a start link, and each CrearTramo call builds one pipe from a segment,
 * taking the previous call's pipe so the two can be joined. The second test checks the minimum
 * slope for several diameters and the choice of level for a run by its start height.
 */
using System.Linq;
using App.Layout;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using DrainVent;
using Xunit;
using PipeSizing = DrainVent.PipeSizing;

namespace Evvilin.Tests.SelreTix
{
    // Drawing a run piece by piece (CmdModelarTubos): each step becomes a pipe joined to the one before.
    public class PipeDrawingTests
    {
        /// <summary>
        /// Builds a segment between two points, with Rumbo set to b − a scaled to unit length.
        /// </summary>
        private static Segment Tramo(Point3 a, Point3 b) => new Segment { Start = a, End = b, Rumbo = (b - a).Normalized() };

        [Fact]
        public void TheFirstPieceHooksToTheEquipmentAndTheNextIsMarkedWhenNoElbowOrBoxFits()
        {
            var doc = new Document();
            Level nivel = Level.Create(doc, 0);
            var equipo = doc.Add(new FamilyInstance { MEPModel = new MEPModel(), Location = new LocationPoint(XYZ.Zero) });
            equipo.MEPModel.ConnectorManager.Connectors.Insert(new Connector { Owner = equipo, Origin = XYZ.Zero });
            // The equipment has one connector at the origin, so the start link begins at (0, 0, 0)
            // and is marked as coming from equipment.
            EquipmentLink inicio = PipeSizing.EquipoADatos(doc, equipo.Id);

            // The first call passes null as the previous pipe, so the new pipe hooks to the
            // equipment; 110 is the diameter in millimetres, read back as Diameter × 304.8.
            RouteResult primero = PipeSizing.CrearTramo(doc, Tramo(inicio.Punto, new Point3(2, 0, 0)), PipeFamily.Tuberia,
                new ElementId(40), new ElementId(41), 110, nivel, null, inicio);
            // The second piece turns 90° from +x to +y; it is still built but flagged as having no
            // box and a failed elbow.
            RouteResult segundo = PipeSizing.CrearTramo(doc, Tramo(new Point3(2, 0, 0), new Point3(2, 3, 0)), PipeFamily.Tuberia,
                new ElementId(40), new ElementId(41), 110, nivel, primero.Conduit, inicio);

            Assert.True(inicio.DesdeEquipo);
            Assert.True(primero.Hecho && primero.Enganchado);
            Assert.Equal(110, primero.Conduit.Diameter * 304.8, 6);
            Assert.True(segundo.Hecho);
            Assert.True(segundo.SinCaja && segundo.CodoFallido);
            // The segment from (2, 0, 0) to (2, 3, 0) is 3 long, and the pipe's length in feet ×
            // 0.3048 gives 3.0, so segment coordinates are in metres.
            Assert.Equal(3.0, ((LocationCurve)segundo.Conduit.Location).Curve.Length * 0.3048, 6);
        }

        [Fact]
        public void SlopeFollowsTheDiameterAndTheRunHangsFromTheLevelBelowItsStart()
        {
            var doc = new Document();
            Level bajo = Level.Create(doc, 0);
            Level alto = Level.Create(doc, 3 / 0.3048);

            // Minimum slope falls as the diameter grows: 2.0 at 50 mm, 1.5 at 63 mm, 1.0 at 160
            // mm.
            Assert.Equal(2.0, PipeSizing.MinimumSlope(50), 6);
            Assert.Equal(1.5, PipeSizing.MinimumSlope(63), 6);
            Assert.Equal(1.0, PipeSizing.MinimumSlope(160), 6);
            // With no reference, a start at 2.9 m gets the level at 0 and one at 3.2 m the level
            // at 3 m (created at 3 / 0.3048 ft); a height of −1, below every level, still gets the
            // lowest.
            Assert.Same(bajo, PipeSizing.NivelMasCercano(doc, null, 2.9));
            Assert.Same(alto, PipeSizing.NivelMasCercano(doc, null, 3.2));
            Assert.Same(bajo, PipeSizing.NivelMasCercano(doc, null, -1));
        }
    }
}
