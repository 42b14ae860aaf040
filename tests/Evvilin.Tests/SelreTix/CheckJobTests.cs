/*
 * Tests SectionSizing.Evaluate, which computes a circuit's voltage drop and picks its limit from
 * the FeederSetting list, branch or feeder. It fills in a verdict and the smallest listed section
 * that meets the limit. The tests also cover SlopeCatalog.Check, which judges each pipe's slope
 * against the DrainSlopeRule list when the pipe's system is sanitary.
 */
using System.Collections.Generic;
using System.Linq;
using App.Layout;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using CompletenessCheck;
using Electrical.Catalog;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Voltage drop and drain slope checks.
    public class CheckJobTests
    {
        /// <summary>
        /// The limit is 4 % for branch circuits and 2.5 % for feeders.
        /// </summary>
        private static readonly List<FeederSetting> Limites = new List<FeederSetting>
        {
            new FeederSetting { EsAlimentador = false, MaxPct = 4 },
            new FeederSetting { EsAlimentador = true, MaxPct = 2.5 },
        };

        [Fact]
        public void LongSinglePhaseCircuitExceedsTheLimitAndGetsALargerSection()
        {
            var circuito = new CableCheck { Voltios = 220, Polos = 1, Amperios = 16, LongitudM = 50, SeccionMm2 = 2.5 };

            SectionSizing.Evaluate(circuito, 0.0175, 1.0, Limites, new List<double> { 1.5, 2.5, 4, 6, 10 });

            // Single phase: 2 · 50 · 16 · 0.0175 / 2.5 = 11.2 V. That is about 5.1 % of 220 V,
            // above 4 %.
            Assert.Equal(11.2, circuito.CaidaVoltios, 6);
            Assert.Equal(Veredicto.Excede, circuito.Veredicto);
            Assert.Equal(4, circuito.LimitePct);
            // A 4 mm² section gives 28 / 4 = 7 V, about 3.2 %, within the limit, while 2.5 mm²
            // does not.
            Assert.Equal(4, circuito.SeccionMinimaMm2);
        }

        [Fact]
        public void CircuitWithoutLengthHasNoVerdict()
        {
            var circuito = new CableCheck { Voltios = 220, Polos = 3, Amperios = 10, SeccionMm2 = 4, EsAlimentador = true };
            SectionSizing.Evaluate(circuito, 0.0175, 0.9, Limites, new List<double>());
            // With no length there is no verdict, but the feeder's 2.5 % limit is still set.
            Assert.Equal(Veredicto.SinDatos, circuito.Veredicto);
            Assert.Equal(2.5, circuito.LimitePct);
        }

        private static Pipe Tubo(Document doc, MEPSystem sistema, double caidaPies)
        {
            var tubo = doc.Add(new Pipe { MEPSystem = sistema, Diameter = 0.1 / 0.3048 });
            // The pipe runs 10 ft and drops caidaPies, so a 0.05 ft drop is a 0.5 % slope and a
            // 0.2 ft drop is 2 %.
            tubo.Location = new LocationCurve(Line.CreateBound(new XYZ(0, 0, 0), new XYZ(10, 0, -caidaPies)));
            return tubo;
        }

        [Fact]
        public void DrainPipesAreJudgedAgainstTheMinimumSlopeOfTheirDiameter()
        {
            var doc = new Document();
            var tipo = doc.Add(new PipingSystemType { SystemClassification = MEPSystemClassification.Sanitary });
            var desague = doc.Add(new MEPSystem { TypeId = tipo.Id });
            var agua = doc.Add(new MEPSystem());
            // One rule covers every diameter up to 9999 mm, with a minimum slope of 1 %.
            var criterios = new List<DrainSlopeRule> { new DrainSlopeRule { HastaDiametroMm = 9999, PendienteMinPct = 1 } };

            var filas = SlopeCatalog.Check(doc, new Element[] { Tubo(doc, desague, 0.05), Tubo(doc, desague, 0.2), Tubo(doc, desague, 0), Tubo(doc, agua, 0) }, criterios);

            // In order: 0.5 % is too little, 2 % passes, a level pipe has no slope, and the pipe
            // outside a sanitary system is not judged.
            Assert.Equal(new[] { PendingVerdict.Insuficiente, PendingVerdict.Correcta, PendingVerdict.SinPendiente, PendingVerdict.NoAplica },
                filas.Select(f => f.Veredicto).ToArray());
            // The 0.1 / 0.3048 ft diameter reads back as 100 mm.
            Assert.Equal(100, filas[0].DiametroMm, 6);
        }
    }
}
