/*
 * Tests the view colouring feature in two layers. ViewColorRules works on profile data alone: it
 * builds a profile of ordered groups, resolves a category's group and colour, and produces
 * graphics for it. ViewGraphicsOverrides applies those results to a Revit view. It lists the
 * view's categories and filters as CategorySelection rows, writes the overrides and records them,
 * so HasOverridesFor can report them and RevertView can undo them. Each view test starts from a
 * fresh model with a cuttable walls category, a non-cuttable rooms category and a floor plan at
 * medium detail.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ContractDocuments;
using MelmeBex.Models.ColorVistas;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Colors
{
    public class ViewColorTests
    {
        /// <summary>
        /// Builds a model category whose id is the built-in category's value; cortable sets whether
        /// it can be cut.
        /// </summary>
        private static Category Cat(BuiltInCategory bic, string name, bool cortable = false)
            => new Category { Id = new ElementId((long)bic), Name = name, CategoryType = CategoryType.Model, IsCuttable = cortable };

        private static (Document doc, View vista, Category muros, Category ambientes) Modelo()
        {
            var doc = new Document();
            var muros = Cat(BuiltInCategory.OST_Walls, "Muros", cortable: true);
            var ambientes = Cat(BuiltInCategory.OST_Rooms, "Habitaciones");
            doc.Settings.Categories.Add(muros);
            doc.Settings.Categories.Add(ambientes);
            var vista = doc.Add(new View { Name = "Planta 1", ViewType = ViewType.FloorPlan, DetailLevel = ViewDetailLevel.Medium });
            return (doc, vista, muros, ambientes);
        }

        [Fact]
        public void ApplyProfile_ColorsEachCategoryByItsGroup_AndRevertViewRestoresIt()
        {
            var (doc, vista, muros, ambientes) = Modelo();
            // With base colour FF0000, walls end up with red projection lines (Red = 255).
            var perfil = ViewColorRules.CreateProfile("FF0000");

            ColorApplyResult r = ViewGraphicsOverrides.ApplyProfile(doc, vista, perfil);

            Assert.True(r.Ok);
            // Both categories count, walls and rooms.
            Assert.Equal(2, r.CategoriesAffected);
            var ogsMuros = vista.GetCategoryOverrides(muros.Id);
            Assert.Equal(255, ogsMuros.ProjectionLineColor.Red);
            // Walls, a cuttable solid, get weight 4 for projection and cut lines and transparency
            // 22. Rooms, a surface category, get transparency 90.
            Assert.Equal(4, ogsMuros.ProjectionLineWeight);
            Assert.Equal(4, ogsMuros.CutLineWeight);
            Assert.Equal(22, ogsMuros.Transparency);
            Assert.Equal(90, vista.GetCategoryOverrides(ambientes.Id).Transparency);
            // Applying also raises the view's detail level from Medium to Fine; RevertView puts it
            // back.
            Assert.Equal(ViewDetailLevel.Fine, vista.DetailLevel);
            Assert.True(ViewGraphicsOverrides.HasOverridesFor(doc, vista));

            // RevertView returns how many categories it restored (2) and clears the wall colour
            // override.
            int restauradas = ViewGraphicsOverrides.RevertView(doc, vista);

            Assert.Equal(2, restauradas);
            Assert.False(vista.GetCategoryOverrides(muros.Id).ProjectionLineColor.IsValid);
            Assert.Equal(ViewDetailLevel.Medium, vista.DetailLevel);
            Assert.False(ViewGraphicsOverrides.HasOverridesFor(doc, vista));
        }

        [Fact]
        public void ApplyProfile_TwiceWithSameProfile_CountsNoSecondChange()
        {
            var (doc, vista, _, _) = Modelo();
            // A null base colour is accepted.
            var perfil = ViewColorRules.CreateProfile(null);
            ViewGraphicsOverrides.ApplyProfile(doc, vista, perfil);

            var segunda = ViewGraphicsOverrides.ApplyProfile(doc, vista, perfil);

            Assert.True(segunda.Ok);
            // The second apply finds every value already in place, so Cambios is 0 while Ok stays
            // true: no change is not a failure.
            Assert.Equal(0, segunda.Cambios);
        }

        [Fact]
        public void ApplyProfile_OnViewTemplate_ChangesNothing()
        {
            var (doc, vista, muros, _) = Modelo();
            // Templates cannot take overrides, so Ok is false and nothing is written or recorded.
            vista.IsTemplate = true;

            var r = ViewGraphicsOverrides.ApplyProfile(doc, vista, ViewColorRules.CreateProfile(null));

            Assert.False(r.Ok);
            Assert.False(ViewGraphicsOverrides.CanOverrideGraphics(vista));
            Assert.False(vista.GetCategoryOverrides(muros.Id).ProjectionLineColor.IsValid);
            Assert.False(ViewGraphicsOverrides.HasOverridesFor(doc, vista));
        }

        [Fact]
        public void ApplyProfile_HiddenRow_HidesCategoryButNeverShowsOneStartedHidden()
        {
            var (doc, vista, muros, ambientes) = Modelo();
            // Rooms start hidden and the profile leaves them visible, yet they must stay hidden.
            // Walls, set invisible in the profile, become hidden.
            vista.SetCategoryHidden(ambientes.Id, true);
            var perfil = ViewColorRules.CreateProfile(null);
            // The key is taken from BuildEntries, so the setting is stored under the same key
            // ApplyProfile looks up.
            var muroKey = ViewGraphicsOverrides.BuildEntries(doc, vista).Single(e => e.Info.Nombre == "Muros").Info.Clave;
            perfil.Ajuste(muroKey).Visible = false;

            ViewGraphicsOverrides.ApplyProfile(doc, vista, perfil);

            Assert.True(vista.GetCategoryHidden(muros.Id));
            Assert.True(vista.GetCategoryHidden(ambientes.Id));
        }

        [Fact]
        public void BuildEntries_GroupsModelCategoriesAndAddsViewFilters()
        {
            var (doc, vista, _, _) = Modelo();
            // The view filter becomes its own row after the category rows, on the Filtros tab,
            // with the filter id as its only id.
            var filtro = doc.Add(new FilterElement { Name = "Tabiques" });
            vista.AddFilter(filtro.Id);

            List<CategorySelection> filas = ViewGraphicsOverrides.BuildEntries(doc, vista);

            var muros = filas.Single(f => f.Info.Nombre == "Muros").Info;
            var ambientes = filas.Single(f => f.Info.Nombre == "Habitaciones").Info;
            // Walls fall in group otros on the solid layer; rooms fall in ambientes on the surface
            // layer.
            Assert.Equal("otros", muros.GrupoBase);
            Assert.Equal(CapaGrafica.Solido, muros.Capa);
            Assert.Equal("ambientes", ambientes.GrupoBase);
            Assert.Equal(CapaGrafica.Superficie, ambientes.Capa);
            var fila = filas.Last();
            Assert.Equal(PestanaVista.Filtros, fila.Info.Pestana);
            Assert.Equal(filtro.Id, fila.Ids.Single());
        }

        [Fact]
        public void ApplyProfile_Filter_RecoloursOnlyTheColoursItHad()
        {
            var (doc, vista, _, _) = Modelo();
            var filtro = doc.Add(new FilterElement { Name = "Tabiques" });
            // The filter had only a green projection colour and weight 7. After a blue profile is
            // applied, that colour turns blue, and no surface colour is added.
            var original = new OverrideGraphicSettings().SetProjectionLineColor(new Color(0, 255, 0)).SetProjectionLineWeight(7);
            vista.SetFilterOverrides(filtro.Id, original);

            ViewGraphicsOverrides.ApplyProfile(doc, vista, ViewColorRules.CreateProfile("0000FF"));

            var ogs = vista.GetFilterOverrides(filtro.Id);
            Assert.Equal(255, ogs.ProjectionLineColor.Blue);
            Assert.Equal(0, ogs.ProjectionLineColor.Green);
            Assert.False(ogs.SurfaceForegroundPatternColor.IsValid);
            // The filter stays visible.
            Assert.True(vista.GetFilterVisibility(filtro.Id));
        }
    }

    /// <summary>
    /// Unit tests of ViewColorRules on profile data alone, with no view or document involved.
    /// </summary>
    public class ViewColorRuleTests
    {
        /// <summary>
        /// A wall category in base group otros, solid and cuttable; each read returns a new
        /// instance, so the tests cannot change it for one another.
        /// </summary>
        private static InfoCategoria Muros => new InfoCategoria { Clave = "c-2000011", Nombre = "Muros", GrupoBase = "otros", Capa = CapaGrafica.Solido, Cortable = true };

        [Fact]
        public void CreateProfile_HoldsEveryGroupInOrder()
        {
            var perfil = ViewColorRules.CreateProfile("00FF00");
            // The profile holds its groups in the order given by ViewColorRules.Orden.
            Assert.Equal(ViewColorRules.Orden, perfil.Grupos.Select(g => g.Id));
            Assert.Equal("00FF00", perfil.ColorBase);
        }

        [Fact]
        public void CategorySetting_OverridesItsGroup_AndAssignmentMovesIt()
        {
            var perfil = ViewColorRules.CreateProfile("FF0000");
            // Group pisos is set to green. Walls get their own line weight of 9 and are assigned
            // to pisos, so they take the pisos colour instead of the red base.
            perfil.Grupo("pisos").Color = "00FF00";
            perfil.Ajuste(Muros.Clave).LineaGrosor = 9;
            perfil.Asignaciones[Muros.Clave] = "pisos";

            var g = ViewColorRules.BuildCategoryGraphics(perfil, Muros);

            Assert.Equal("pisos", ViewColorRules.ResolveCategoryGroup(perfil, Muros));
            Assert.Equal("00FF00", g.LineaColor);
            Assert.Equal(9, g.LineaGrosor);
            // The resolved graphics for walls in pisos carry transparency 90 and a solid cut fill.
            Assert.Equal(90, g.Transparencia);
            Assert.Equal(GraficoCategoria.Solido, g.CorteRelleno);
        }

        [Fact]
        public void SoloGroup_HidesCategoriesOfTheOtherGroups()
        {
            var perfil = ViewColorRules.CreateProfile(null);
            // Solo on ambientes hides categories of every other group, such as walls in otros,
            // while a room category stays visible.
            perfil.Grupo("ambientes").Solo = true;

            Assert.False(ViewColorRules.BuildCategoryGraphics(perfil, Muros).Visible);
            var sala = new InfoCategoria { Clave = "r", GrupoBase = "ambientes", Capa = CapaGrafica.Superficie };
            Assert.True(ViewColorRules.BuildCategoryGraphics(perfil, sala).Visible);
        }

        [Fact]
        public void FilterLayer_OnlyRecolours_LineLayerHasNoFill()
        {
            var perfil = ViewColorRules.CreateProfile(null);
            // A filter layer is only recoloured and gets transparency -1; a line layer gets no
            // surface pattern.
            var filtro = ViewColorRules.BuildCategoryGraphics(perfil, new InfoCategoria { Clave = "f", GrupoBase = "filtros", Capa = CapaGrafica.Filtro, Cortable = true });
            var lineas = ViewColorRules.BuildCategoryGraphics(perfil, new InfoCategoria { Clave = "l", Capa = CapaGrafica.Lineas });

            Assert.True(filtro.Recolorear);
            Assert.Equal(-1, filtro.Transparencia);
            Assert.Equal(GraficoCategoria.Ninguno, lineas.SuperficiePatron);
        }

        [Fact]
        public void Intensity_LightensTowardsWhite_AndBadHexReadsBlack()
        {
            // ShadeHex mixes toward white. At 50, each channel moves halfway to 255, so FF0000
            // becomes FF8080 (0 → 128 = 0x80). At 0 the result is pure white, and a leading # is
            // accepted.
            Assert.Equal("FF8080", ViewColorRules.ShadeHex("FF0000", 50));
            Assert.Equal("FFFFFF", ViewColorRules.ShadeHex("#123456", 0));
            // Unparseable hex reads as black.
            Assert.Equal(((byte)0, (byte)0, (byte)0), ViewColorRules.ParseHexColor("xyz"));
            var perfil = ViewColorRules.CreateProfile("000000");
            // Profile and group intensity of 50 each lighten black twice toward white, ending at
            // about 191 per channel, BFBFBF.
            perfil.Intensidad = 50;
            perfil.Grupo("otros").Intensidad = 50;
            Assert.Equal("BFBFBF", ViewColorRules.ResolveGroupColor(perfil, perfil.Grupo("otros")));
        }
    }
}
