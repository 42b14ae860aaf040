/*
 * Checks how TabColoringRunner picks a tab colour for a document. ClaveDoc derives a key from the
 * document. ColorPara looks that key up among saved colours and otherwise falls back to
 * ColorAutomatico, whose result is one of the Paleta colours. EsProyectoExterno flags documents
 * whose path is a cloud one. The documents are in-memory, with only a title and a path set.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Finishes;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Colors
{
    public class TabColoringTests
    {
        [Fact]
        public void ColorPara_SavedColourWins_ElseAutomaticFromTheName()
        {
            var doc = new Document { Title = "Hospital-ARQ", PathName = @"C:\proyectos\Hospital-ARQ.rvt" };
            // Here the key comes from the title; the last test shows that the file name is used
            // when the title is blank.
            string clave = TabColoringRunner.ClaveDoc(doc);
            var guardado = new Dictionary<string, string> { ["Otro"] = "#112233" };

            Assert.Equal("Hospital-ARQ", clave);
            Assert.False(TabColoringRunner.EsProyectoExterno(doc));
            // Only "Otro" is saved, so this key gets the automatic colour, which must be one of
            // the palette entries.
            Assert.Equal(TabColoringRunner.ColorAutomatico(clave), TabColoringRunner.ColorPara(clave, guardado));
            Assert.Contains(TabColoringRunner.ColorPara(clave, guardado), TabColoringRunner.Paleta.Select(p => p.Color));
            Assert.Equal("#112233", TabColoringRunner.ColorPara("Otro", guardado));
        }

        [Fact]
        public void ColorPara_ClearedRow_HasNoColour()
        {
            var guardado = new Dictionary<string, string> { ["Hospital"] = "" };
            // A saved empty string counts as a deliberate "no colour" and does not fall back to
            // the automatic colour.
            Assert.Equal(string.Empty, TabColoringRunner.ColorPara("Hospital", guardado));
        }

        [Fact]
        public void AutomaticColour_IgnoresCase_AndServerModelsAreLeftOut()
        {
            // Keys that differ only in case get the same automatic colour.
            Assert.Equal(TabColoringRunner.ColorAutomatico("Torre A"), TabColoringRunner.ColorAutomatico("TORRE a"));
            Assert.True(TabColoringRunner.EsProyectoExterno(new Document { Title = "Nube", PathName = "BIM 360://Obra/Nube.rvt" }));
            // A blank title falls back to the file name without its extension; with neither a
            // title nor a path, the key is empty.
            Assert.Equal("Plano", TabColoringRunner.ClaveDoc(new Document { Title = " ", PathName = @"C:\x\Plano.rvt" }));
            Assert.Equal(string.Empty, TabColoringRunner.ClaveDoc(new Document { Title = "", PathName = "" }));
        }
    }
}
