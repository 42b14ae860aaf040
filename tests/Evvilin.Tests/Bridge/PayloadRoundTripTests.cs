using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using Evvilin.Bridge;
using LanviRen.TELVIVIO;
using Xunit;

namespace Evvilin.Tests.Bridge
{
    /// <summary>Clash lists (Navisworks to Revit) and 4D schedules (Revit to Navisworks) travel as payload files.</summary>
    [Collection("BridgeChannel")]
    public class PayloadRoundTripTests
    {
        [Fact]
        public void ClashListRoundTripsThroughAPayloadFile()
        {
            var choques = new List<ChoqueNavis>
            {
                new ChoqueNavis { Prueba = "MEP vs Estructura", Nombre = "Choque1", Estado = "New", DistanciaM = -0.125, IdA = 101, IdB = 202, Guid = "g-1" },
                new ChoqueNavis { Prueba = "MEP vs Estructura", Nombre = "Choque2", Estado = "Active", DistanciaM = -0.03, IdA = 303, IdB = 404, Guid = "g-2" },
            };

            string ruta = ClashPayload.Save(choques);
            try
            {
                Assert.StartsWith(ClashPayload.Prefijo + "_", Path.GetFileName(ruta));
                var leidos = ClashPayload.Load(ruta);
                Assert.Equal(2, leidos.Count);
                Assert.Equal(new[] { "Choque1", "Choque2" }, leidos.Select(c => c.Nombre));
                Assert.Equal(new[] { 101L, 303L }, leidos.Select(c => c.IdA));
                Assert.Equal(new[] { 202L, 404L }, leidos.Select(c => c.IdB));
                Assert.Equal(-0.125, leidos[0].DistanciaM);
                Assert.Equal("Active", leidos[1].Estado);
                Assert.Equal("g-2", leidos[1].Guid);
            }
            finally { File.Delete(ruta); }
        }

        [Fact]
        public void ClashTextKeepsItsFieldsApartAndSkipsShortLines()
        {
            var texto = ClashPayload.Serialize(new[] { new ChoqueNavis { Prueba = "A|B", Nombre = "x\r\ny", IdA = 1, IdB = 2 } })
                + "K|corta|2\r\n";
            var leidos = ClashPayload.Deserialize(texto);
            var c = Assert.Single(leidos);
            Assert.Equal("A/B", c.Prueba);
            Assert.Equal("x  y", c.Nombre);
            Assert.Null(ClashPayload.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
        }

        [Fact]
        public void ScheduleRoundTripsThroughAPayloadFile()
        {
            var tareas = new List<Tarea4D>
            {
                new Tarea4D { Codigo = "01.01", Nombre = "Zapatas", Inicio = new DateTime(2026, 3, 2, 8, 30, 0), Fin = new DateTime(2026, 3, 9), Tipo = "Construct", CostoTotal = 1520.456, Elementos = { 11, 0, 12, -3 } },
                new Tarea4D { Codigo = "01.02", Nombre = "Demolición", Inicio = new DateTime(2026, 3, 10), Fin = new DateTime(2026, 3, 12), Tipo = "Demolish" },
            };

            string ruta = Cronograma4D.Guardar(tareas);
            try
            {
                var leidas = Cronograma4D.Cargar(ruta);
                Assert.Equal(2, leidas.Count);
                var t = leidas[0];
                Assert.Equal("01.01", t.Codigo);
                Assert.Equal("Zapatas", t.Nombre);
                // Dates keep the day, cost two decimals, and only positive element ids travel.
                Assert.Equal(new DateTime(2026, 3, 2), t.Inicio);
                Assert.Equal(new DateTime(2026, 3, 9), t.Fin);
                Assert.Equal(1520.46, t.CostoTotal);
                Assert.Equal(new[] { 11L, 12L }, t.Elementos);
                Assert.Equal("Demolish", leidas[1].Tipo);
                Assert.Empty(leidas[1].Elementos);
            }
            finally { File.Delete(ruta); }
        }

        [Fact]
        public void ScheduleLinesWithoutAStartAreDroppedAndAnEarlierEndTakesTheStart()
        {
            var leidas = Cronograma4D.Deserializar("T|A|sin inicio||2026-01-05|Construct|0|\r\nT|B|al reves|2026-01-10|2026-01-02|Construct|x|1;x;2\r\n");
            var t = Assert.Single(leidas);
            Assert.Equal("B", t.Codigo);
            Assert.Equal(t.Inicio, t.Fin);
            Assert.Equal(0, t.CostoTotal);
            Assert.Equal(new[] { 1L, 2L }, t.Elementos);
        }

        [Fact]
        public void NavisworksWithoutTimelinerOrClashDetectiveSaysSo()
        {
            var (doc, _) = NavisworksToRevitTests.Documento(7);
            string ruta = Cronograma4D.Guardar(new[] { new Tarea4D { Codigo = "A", Inicio = DateTime.Today, Fin = DateTime.Today, Elementos = { 7 } } });
            try
            {
                Assert.Equal((0, 0, "este Navisworks no tiene TimeLiner"), NavisTimeliner.Importar(doc, ruta));
                Assert.Equal((0, 0, "no se pudo leer el cronograma"), NavisTimeliner.Importar(doc, ruta + ".falta"));
                Assert.False(NavisChoques.Disponible(doc));
            }
            finally { File.Delete(ruta); }
        }
    }
}
