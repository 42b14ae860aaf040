/*
 * Reads three levels, plans a new table against them, and applies it. NivelesRevit.Leer lists
 * levels in elevation order with heights in metres. TablaNiveles.Planificar compares the planned
 * rows with the read ids, and NivelesRevit.Aplicar applies the resulting changes along with the
 * view options. VistasPorCrear counts missing plan views before and after.
 */
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Helpers.NivelesRejillas;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>The levels window's model side: a planned table of levels applied to the model with its plan views.</summary>
    public class NivelesTests
    {
        [Fact]
        public void Planned_levels_are_moved_created_deleted_and_get_their_missing_views()
        {
            var doc = new Document();
            var n1 = Level.Create(doc, 0); n1.Name = "Nivel 1";
            // Elevations are set in feet, so 3 m is written as 3 / 0.3048.
            var n2 = Level.Create(doc, 3 / 0.3048); n2.Name = "Nivel 2";
            var sotano = Level.Create(doc, -3 / 0.3048); sotano.Name = "Sótano";
            // A structural-plan view family type is present so that structural plans can be
            // created.
            doc.Add(new ViewFamilyType { ViewFamily = ViewFamily.StructuralPlan });

            var leidos = NivelesRevit.Leer(doc);
            // Ordered by elevation, so the basement at -3 m comes first.
            Assert.Equal(new[] { "Sótano", "Nivel 1", "Nivel 2" }, leidos.Select(n => n.Nombre));
            Assert.Equal(3.0, leidos[2].Cota, 6);

            // The plan adds Nivel 3 with no id, moves Nivel 2 from 3.0 to 3.2 m, and keeps Nivel
            // 1; the basement is left out, so it is to be deleted.
            var plano = new[]
            {
                new NivelPlano { Nombre = "Nivel 3", Cota = 6.5 },
                new NivelPlano { Id = n2.Id.Value, Nombre = "Nivel 2", Cota = 3.2, NombreOriginal = "Nivel 2", CotaOriginal = 3.0 },
                new NivelPlano { Id = n1.Id.Value, Nombre = "Nivel 1", Cota = 0, NombreOriginal = "Nivel 1", CotaOriginal = 0 },
            };
            var cambios = TablaNiveles.Planificar(plano, leidos.Select(n => n.Id));
            var opciones = new OpcionesVistas { CodigoDisciplina = 2 };
            opciones.Tipos.Add(VistaNivel.Estructural);
            opciones.NivelesExistentes.AddRange(new[] { n1.Id.Value, n2.Id.Value });

            // Before applying, none of the three levels has a structural plan, giving 3.
            Assert.Equal(3, NivelesRevit.VistasPorCrear(doc, new[] { n1.Id.Value, n2.Id.Value, sotano.Id.Value }, opciones.Tipos));
            var r = NivelesRevit.Aplicar(doc, cambios, opciones);

            Assert.True(r.Guardado);
            // One each created, modified and deleted, and three views: for Nivel 1, Nivel 2 and
            // the new Nivel 3.
            Assert.Equal((1, 1, 1, 3), (r.Creados, r.Modificados, r.Eliminados, r.Vistas));
            // The new elevation is read back in feet and converted to metres.
            Assert.Equal(3.2, n2.Elevation * 0.3048, 6);
            Assert.Null(doc.GetElement(sotano.Id));
            var vistas = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().ToList();
            Assert.All(vistas, v => Assert.Equal((ViewType.EngineeringPlan, ViewDiscipline.Structural), (v.ViewType, v.Discipline)));
            // After applying, both existing levels have their view, so nothing is left to create.
            Assert.Equal(0, NivelesRevit.VistasPorCrear(doc, new[] { n1.Id.Value, n2.Id.Value }, opciones.Tipos));
        }
    }
}
