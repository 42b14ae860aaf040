/*
 * Tests budget-item helpers. PreferenciasDesglose.Reevaluar gives a concrete group the formwork
 * and steel items from its own chapter while the static DesgloseActivo flag is on, and clears them
 * when it is off. BusquedaPartidas matches items only when every search word appears, and scores
 * matches where a lower score ranks first.
 */
using System.Collections.Generic;
using RalnoVan.Models;
using RalnoVan.Services;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>The budget-item mapping's breakdown: a concrete item brings its chapter's formwork and steel items.</summary>
    public class ParamGenTests
    {
        /// <summary>
        /// Builds a budget item from its code and description.
        /// </summary>
        private static Partida P(string codigo, string desc) => new Partida { Codigo = codigo, Descripcion = desc };

        [Fact]
        public void With_the_breakdown_on_a_group_gets_the_sibling_formwork_and_steel_items_and_loses_them_when_off()
        {
            var concreto = P("05.02.01", "Concreto f'c=210 kg/cm2");
            var encofrado = P("05.02.02", "Encofrado y desencofrado");
            var acero = P("05.02.03", "Acero corrugado fy=4200");
            // Formwork from chapter 05.03 must not be picked for a 05.02 concrete item.
            var otraEncofrado = P("05.03.02", "Encofrado de vigas");
            var catalogo = new List<Partida> { concreto, encofrado, acero, otraEncofrado };
            var grupo = new GrupoMetrado { Partida = concreto };

            // DesgloseActivo is static and shared by every test, so the finally block always
            // resets it.
            PreferenciasDesglose.DesgloseActivo = true;
            try
            {
                PreferenciasDesglose.Reevaluar(grupo, catalogo);
                Assert.Same(encofrado, grupo.PartidaEncofrado);
                Assert.Same(acero, grupo.PartidaAcero);

                PreferenciasDesglose.DesgloseActivo = false;
                PreferenciasDesglose.Reevaluar(grupo, catalogo);
                // Once the flag is off, re-evaluating removes the breakdown.
                Assert.False(grupo.TieneDesglose);
            }
            finally { PreferenciasDesglose.DesgloseActivo = false; }
        }

        [Fact]
        public void The_search_ranks_code_prefix_first_and_needs_every_word()
        {
            string[] palabras = BusquedaPartidas.Palabras("encofrado VIGAS", 1);

            // Both words appear in the third text, so the item matches.
            Assert.True(BusquedaPartidas.Coincide("05.03.02", new[] { "ESTRUCTURAS", "VIGAS", "ENCOFRADO DE VIGAS" }, "m2", palabras));
            // VIGAS appears nowhere in this item, so it fails.
            Assert.False(BusquedaPartidas.Coincide("05.02.02", new[] { "ESTRUCTURAS", "COLUMNAS", "ENCOFRADO" }, "m2", palabras));
            var porCodigo = BusquedaPartidas.Palabras("05.03", 1);
            // A code that starts with "05.03" scores lower, and so ranks ahead of one that only
            // contains it.
            Assert.True(BusquedaPartidas.Puntaje("05.03.02", new[] { "X" }, porCodigo) < BusquedaPartidas.Puntaje("01.05.03", new[] { "X" }, porCodigo));
        }
    }
}
