/*
 * Tests plumbing calculations that need no document or window, each on plain objects. Flow units
 * are added up along shared pipe segments and turned into flow, velocity and head loss; vent plans
 * per fixture depend on the distance to a stack; trap seals are checked against a range; floor
 * drains go to a floor's lowest vertex; runs are cut into stock lengths; and two segments are
 * either merged or refused. Each test builds its inputs inline and reads the returned records, so
 * none depends on another.
 */
using System.Collections.Generic;
using System.Linq;
using App.Layout;
using DrainVent;
using Electrical.Catalog;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Plumbing jobs whose logic runs without a window: hydraulics, venting, traps, floor drains, cutting runs.
    public class PlumbingJobTests
    {
        [Fact]
        public void HydraulicRunAccumulatesUnitsAndGivesFlowVelocityAndLoss()
        {
            // The same segment object sits in both routes, so its accumulated units are the sum of
            // both fixtures, 1.5 + 2 = 3.5, while segment 8, only on the first route, keeps 1.5.
            var comun = new PipeSegment { Id = 7, LargoM = 10 };
            var rutas = new List<PipeRun2>
            {
                new PipeRun2 { Aparato = new Electrical.Catalog.Fixture { UnidadesGasto = 1.5 }, Tramos = { comun, new PipeSegment { Id = 8 } } },
                new PipeRun2 { Aparato = new Electrical.Catalog.Fixture { UnidadesGasto = 2 }, Tramos = { comun } },
            };

            SupplyCalculator.DistributeFlowUnits(rutas);
            // Looks up the flow for the 3.5 accumulated units with a tank supply.
            var caudal = PlumbingNorms.LookupPressureHead(comun.UnidadesAcumuladas, SupplyKind.Tanque, null);

            Assert.Equal(3.5, comun.UnidadesAcumuladas, 6);
            Assert.Equal(1.5, rutas[0].Tramos[1].UnidadesAcumuladas, 6);
            Assert.True(caudal.Ls > 0);
            // Reading 0.5 as L/s, 0.0005 m³/s through a 0.0005 m² section (diameter sqrt(4 ×
            // 0.0005 / π) ≈ 25.23 mm) moves at 1.0 m/s.
            Assert.Equal(1.0, PlumbingNorms.FlowVelocity(0.5, System.Math.Sqrt(4 * 0.0005 / System.Math.PI) * 1000), 6);
            Assert.True(PlumbingNorms.HeadLoss(10, caudal.Ls.Value, 20, 150) > 0);
            // Head loss gives a value only when its last argument is set; with null it returns
            // null.
            Assert.Null(PlumbingNorms.HeadLoss(10, 1, 20, null));
        }

        [Fact]
        public void FixtureNearAStackConnectsToItAndFarOneGetsItsOwnVent()
        {
            var cerca = new DrainVent.Fixture { Id = 1, DiametroDesagueMm = 50 };
            var lejos = new DrainVent.Fixture { Id = 2, DiametroDesagueMm = 100, HayCubierta = true, CotaCubiertaM = 10 };
            // Both stacks share id 9 but differ in run distance, 1.2 for the near fixture and 5
            // for the far one; the lookup lambda hands each fixture its own list by fixture id.
            var montante = new Stack { Id = 9, RecorridoM = 1.2 };
            var lejana = new Stack { Id = 9, RecorridoM = 5 };

            VentPlanSet planes = VentSizing.Ventilar(new[] { cerca, lejos }, a => a.Id == 1 ? new[] { montante } : new[] { lejana }, new VentSettings());

            Assert.Equal(VentStatus.ConectaAStack, planes.Planes[0].Estado);
            Assert.Equal(VentStatus.VenteoPropio, planes.Planes[1].Estado);
            Assert.Equal(50, planes.Planes[1].DiametroVenteoMm, 6);
            // The far fixture gets its own 50 mm vent rising to 10.15 m, 0.15 above the roof
            // height of 10 set on it.
            Assert.Equal(10.15, planes.Planes[1].AlturaVenteoM, 6);
        }

        [Fact]
        public void TrapSealOutsideTheRangeIsReported()
        {
            var punto = new PlumbingConnection { TieneDesague = true, Conectado = true };
            // A 0.03 m seal is flagged out of range and short, 0.07 m is verified, and a drain
            // point that is not connected is reported as having no connection.
            Finding bajo = Inspector.Evaluate(punto, new SealRecord { Nivel = ObstacleLevel.Recorrido, SelloM = 0.03 }, null);
            Finding bien = Inspector.Evaluate(punto, new SealRecord { Nivel = ObstacleLevel.Recorrido, SelloM = 0.07 }, null);
            Finding suelto = Inspector.Evaluate(new PlumbingConnection { TieneDesague = true }, new SealRecord(), null);

            Assert.Equal(Verdict2.SelloFueraDeNorma, bajo.Veredicto);
            Assert.True(bajo.Corto);
            Assert.Equal(Verdict2.SelloVerificado, bien.Veredicto);
            Assert.Equal(Verdict2.SinConexion, suelto.Veredicto);
        }

        [Fact]
        public void FloorDrainGoesToTheLowPointOfASlopedFloor()
        {
            // A 3 by 2 outline; the floor vertices sit at heights 0, −0.02 and −0.01, the lowest
            // at (2.5, 1.5).
            var contorno = Footprint.Create(new List<Point2D> { new Point2D(0, 0), new Point2D(3, 0), new Point2D(3, 2), new Point2D(0, 2) }, null);
            var ambiente = new FloorArea
            {
                Marcado = true,
                Contorno = contorno,
                VerticesPiso = { new Point3(0.2, 0.2, 0.00), new Point3(2.5, 1.5, -0.02), new Point3(1, 1, -0.01) }
            };

            PlacementSet plan = FixtureLayout.BuildPlans(new[] { ambiente }, new ClearanceSettings());

            // The single marked room gets one drain at its low point, x = 2.5, height −0.02.
            Assert.Single(plan.PorPuntoBajo);
            Assert.Equal(2.5, plan.Planes[0].Punto.X, 6);
            Assert.Equal(-0.02, plan.Planes[0].CotaM, 6);
        }

        [Fact]
        public void LongRunIsCutIntoStockLengthsLeavingTheOffcut()
        {
            var tubos = new[]
            {
                new PipeRunInfo { Tipo = "PVC", Familia = PipeFamily.Tuberia, LargoM = 6.05 },
                new PipeRunInfo { Tipo = "PVC", Familia = PipeFamily.Tuberia, LargoM = 2.0 },
                new PipeRunInfo { Tipo = "PVC", Familia = PipeFamily.Tuberia, LargoM = 5, EsRecto = false },
            };

            // With 3 m stock, the 6.05 m run is cut at 3 and 6, leaving a 0.05 m piece flagged
            // short; the 2 m run stays unchanged; the non-straight run can't be cut.
            CutSummary resumen = PipeCutter.PlanCuts(tubos, new CutSettings { LongitudM = 3 });

            CutPlan largo = resumen.Planes[0];
            Assert.Equal(CutState.Cortar, largo.Estado);
            Assert.Equal(new[] { 3.0, 6.0 }, largo.Cortes);
            Assert.True(largo.SobranteCorto);
            Assert.Equal(CutState.SinCambios, resumen.Planes[1].Estado);
            Assert.Equal(CutState.NoCortable, resumen.Planes[2].Estado);
        }

        [Fact]
        public void ParallelRunsOfOneSizeMergeAndSkewedOnesAreRefused()
        {
            var referencia = new Segment2 { A = new Point3(0, 0, 0), B = new Point3(2, 0, 0), DiametroM = 0.05 };
            var paralela = new Segment2 { A = new Point3(2.03, 0.01, 0), B = new Point3(4, 0.01, 0), DiametroM = 0.05 };
            var cruzada = new Segment2 { A = new Point3(2, 0, 0), B = new Point3(3, 1, 0), DiametroM = 0.05 };

            // The parallel segment starts 0.03 m past the reference's end and 0.01 m off its line,
            // which come back as the gap and the shift of a merge; the diagonal one is refused as
            // not parallel.
            Transition union = SegmentMath.Propose(referencia, paralela, new List<Neighbor>(), false, new Tolerances(), new List<Neighbor>());
            Transition rechazo = SegmentMath.Propose(referencia, cruzada, new List<Neighbor>(), false, new Tolerances(), new List<Neighbor>());

            Assert.Equal(JoinClass.Fusionar, union.Clase);
            Assert.Equal(0.01, union.TrasladoM, 6);
            Assert.Equal(0.03, union.GapM, 6);
            Assert.Equal(FailReason.NoParalelo, rechazo.Motivo);
            Assert.False(rechazo.Aplicable);
        }
    }
}
