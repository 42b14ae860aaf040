/*
 * Checks that ViewStateApplier.Apply writes only the parts named in its ViewStateParts flags. Here
 * view properties, category visibility and filters are chosen, and the view range is not. The
 * snapshot's values differ from the target's so that each written part shows.
 */
using Autodesk.Revit.DB;
using MelmeBex.Commands.Utilidades;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Core
{
    // Pasting a copied view state (CmdPasteViewState): only the chosen parts are written.
    public class ViewStatePasteTests
    {
        [Fact]
        public void Only_the_chosen_parts_reach_the_target_view()
        {
            var doc = new Document();
            var muros = new ElementId(BuiltInCategory.OST_Walls);
            var filtro = doc.Add(new ParameterFilterElement { Name = "Demolicion" });
            // The range is captured with a cut plane offset but left out of the flags, so the
            // target must not end up holding this object.
            var rango = new PlanViewRange();
            rango.SetOffset(PlanViewPlane.CutPlane, 4.0);
            // Discipline is null in the snapshot, so applying view properties keeps the target's
            // Structural discipline instead of overwriting it.
            var copia = new ViewStateSnapshot { Scale = 50, DetailLevel = ViewDetailLevel.Fine, Discipline = null, Range = rango };
            copia.CategoryHidden[muros] = true;
            // The filter must both be attached to the target and carry its captured hidden state.
            copia.FilterIds.Add(filtro.Id);
            copia.FilterVisibility[filtro.Id] = false;
            var destino = doc.Add(new ViewPlan { Name = "Planta 2", Scale = 100, Discipline = ViewDiscipline.Structural });

            // The flags are combined with |, so ViewStateParts works as a set of bits.
            ViewStateApplier.Apply(doc, destino, copia, ViewStateParts.ViewProps | ViewStateParts.Categories | ViewStateParts.Filters);

            Assert.Equal(50, destino.Scale);
            Assert.Equal(ViewDetailLevel.Fine, destino.DetailLevel);
            Assert.Equal(ViewDiscipline.Structural, destino.Discipline);   // no discipline was captured
            Assert.True(destino.GetCategoryHidden(muros));
            Assert.Contains(filtro.Id, destino.GetFilters());
            Assert.False(destino.GetFilterVisibility(filtro.Id));
            Assert.NotSame(rango, destino.GetViewRange());                  // the view range was not chosen
        }
    }
}
