/*
 * Exercises the window-free work of three utility commands. KeynoteStore.Read orders the rows of a
 * keynote table, CurveInfoBuilder with ViewSummaryBuilder counts curve elements per view, and
 * WorksetHelper moves elements to another workset. Elements get their workset through the
 * ELEM_PARTITION_PARAM parameter that EnWorkset builds, and the workset tests read results back
 * through that same element.
 */
using System.Collections.Generic;
using System.Linq;
using App.BrickEdges;
using Autodesk.Revit.DB;
using MelmeBex.Commands.Utilidades;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Core
{
    // The utility commands whose work runs without their windows: keynote list (CmdManageKeynotes),
    // lines per view (CmdLinesPerView) and moving elements to a workset (CmdSetWorkset).
    public class UtilityCommandsTests
    {
        [Fact]
        public void Keynotes_are_read_as_categories_each_followed_by_its_notes_and_strays_last()
        {
            var doc = new Document();
            var tabla = KeynoteTable.GetKeynoteTable(doc);
            // Entries are added out of order: category B comes before A, note a.1 names a parent
            // that differs from A only in case, and note X.1 names a parent Z that exists nowhere.
            tabla.Entries.Entries.AddRange(new KeyBasedTreeEntry[]
            {
                new KeyBasedTreeEntry { Key = "B" },
                new KeyBasedTreeEntry { Key = "A" },
                new KeynoteEntry { Key = "A.2", ParentKey = "A", KeynoteText = "Tarrajeo" },
                new KeynoteEntry { Key = "a.1", ParentKey = "a", KeynoteText = "Muro" },
                new KeynoteEntry { Key = "X.1", ParentKey = "Z", KeynoteText = null },
            });

            var filas = KeynoteStore.Read(tabla);

            // Category A comes first, followed by its notes ordered without regard to case (a.1
            // before A.2), which also shows that the parent key "a" is matched to A. B follows,
            // and the orphan X.1 comes last.
            Assert.Equal(new[] { "A", "a.1", "A.2", "B", "X.1" }, filas.Select(f => f.Key));
            Assert.Equal("Muro", filas[1].Text);
            // A null keynote text reads back as an empty string, not null.
            Assert.Equal("", filas[4].Text);
            Assert.True(filas[0].IsCategory);
            Assert.False(filas[4].IsCategory);
        }

        [Fact]
        public void Lines_are_counted_per_view_style_and_kind_leaving_model_lines_and_templates_apart()
        {
            var doc = new Document();
            // Planta 1 receives four detail curves (three Fina, one Gruesa) and one room
            // separation line. The template gets one detail curve, and one model curve has no
            // owner view.
            var planta = doc.Add(new ViewPlan { Name = "Planta 1", ViewType = ViewType.FloorPlan });
            var plantilla = doc.Add(new ViewPlan { Name = "T1", IsTemplate = true });
            var fina = doc.Add(new GraphicsStyle { Name = "Fina" });
            var gruesa = doc.Add(new GraphicsStyle { Name = "Gruesa" });
            for (int i = 0; i < 3; i++)
                doc.Add(new DetailCurve { OwnerViewId = planta.Id, LineStyle = fina, CurveElementType = CurveElementType.DetailCurve });
            doc.Add(new DetailCurve { OwnerViewId = planta.Id, LineStyle = gruesa, CurveElementType = CurveElementType.DetailCurve });
            doc.Add(new CurveElement { OwnerViewId = planta.Id, LineStyle = fina, CurveElementType = CurveElementType.RoomSeparation });
            doc.Add(new DetailCurve { OwnerViewId = plantilla.Id, LineStyle = fina, CurveElementType = CurveElementType.DetailCurve });
            doc.Add(new CurveElement { LineStyle = fina, CurveElementType = CurveElementType.ModelCurve });

            var resumen = ViewSummaryBuilder.BuildSummary(CurveInfoBuilder.GetCurveElementInfos(doc), false);

            // The summary has one model line and one affected view, because the template's curve
            // is left out. There are three rows, one per view, style and kind. PorClase adds
            // across styles, so Detalle is 3 + 1 = 4.
            Assert.Equal(1, resumen.TotalEnModelo);
            Assert.Equal(1, resumen.VistasAfectadas);
            Assert.Equal(3, resumen.Filas.Count);
            var primera = resumen.Filas[0];
            Assert.Equal(("Planta 1", "Fina", CurveKind.Detalle, 3), (primera.Vista, primera.Estilo, primera.Clase, primera.Cantidad));
            Assert.Equal(4, resumen.PorClase[CurveKind.Detalle]);
            Assert.Equal(1, resumen.PorClase[CurveKind.SeparacionAmbiente]);
            // Room separation lines are counted, but they are not treated as hand-drawn.
            Assert.False(ViewSummaryBuilder.IsHandDrawn(CurveKind.SeparacionAmbiente));
        }

        /// <summary>
        /// Gives a new element a workset parameter holding the given number, optionally read-only.
        /// </summary>
        private static Element EnWorkset(Document doc, int workset, bool soloLectura = false)
        {
            var e = doc.Add(new Element());
            var p = new Parameter { Id = new ElementId(BuiltInParameter.ELEM_PARTITION_PARAM) };
            p.Set(workset);
            p.IsReadOnly = soloLectura;
            e.Parameters.Add(p);
            return e;
        }

        [Fact]
        public void Moving_to_a_workset_counts_each_element_once_by_what_stopped_it()
        {
            // Five ids, one per outcome: mover goes from workset 1 to 2, yaEsta is already on 2,
            // bloqueado has a read-only parameter, sinWorkset has no parameter, and 999 is in no
            // element. Each outcome is counted exactly once.
            var doc = new Document { IsWorkshared = true };
            var mover = EnWorkset(doc, 1);
            var yaEsta = EnWorkset(doc, 2);
            var bloqueado = EnWorkset(doc, 1, soloLectura: true);
            var sinWorkset = doc.Add(new Element());

            var r = WorksetHelper.MoveElementsToWorkset(doc,
                new[] { mover.Id, yaEsta.Id, bloqueado.Id, sinWorkset.Id, new ElementId(999L) }, 2);

            Assert.Equal((1, 1, 1, 1, 1), (r.Movidos, r.YaEstaban, r.SoloLectura, r.SinParametro, r.Fallidos));
            // After the move, GetWorksetId reports workset 2 for the moved element.
            Assert.Equal(2, WorksetHelper.GetWorksetId(doc, mover));
        }

        [Fact]
        public void A_model_without_worksets_is_left_untouched()
        {
            // IsWorkshared stays false, so the helper neither moves nor fails anything, and the
            // parameter keeps 1.
            var doc = new Document();
            var e = EnWorkset(doc, 1);
            var r = WorksetHelper.MoveElementsToWorkset(doc, new[] { e.Id }, 2);
            Assert.Equal(0, r.Movidos + r.Fallidos);
            Assert.Equal(1, e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM).AsInteger());
        }
    }
}
