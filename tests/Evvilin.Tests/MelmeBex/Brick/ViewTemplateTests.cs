/*
 * Checks the templates ViewTemplateFactory builds for a discipline. For the plumbing cold-water
 * floor plan it checks the scale, style, hidden categories, its pair of classified filters and the
 * gray given to the categories those filters cover. For the architectural assembly detail it
 * checks the subcategory overrides.
 */
using System.Linq;
using MelmeBex.Models.ViewTemplates;
using ViewTemplateDefaults;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Brick
{
    // The view template job: the catalog of a discipline, built from the factory's defaults.
    public class ViewTemplateTests
    {
        [Fact]
        public void PlumbingColdWaterPlanIsBuiltFromTheDefaults()
        {
            // The call builds the whole plumbing list, and First picks the template with the
            // cold-water floor plan preset.
            var templates = ViewTemplateFactory.GetTemplatesForDiscipline(TemplateDiscipline.Plumbing);

            var cold = templates.First(t => t.Preset == TemplatePreset.SAN_FloorPlan_ColdWater);
            Assert.Equal(TemplateDiscipline.Plumbing, cold.Discipline);
            Assert.Equal(50, cold.Scale);
            Assert.Equal(VisualStyle.HiddenLine, cold.VisualStyle);
            // Every plumbing-hidden category is hidden, and the classified pair of filters follows: one highlighting, one halftoned.
            Assert.All(DisciplineCategories.HideInPlumbing, c => Assert.Contains(cold.CategoryOverrides, o => o.CategoryName == c && !o.Visible));
            Assert.Equal(2, cold.AdvancedFilters.Count);
            // With CualquieraBasta set, one matching Contains rule is enough for the first filter;
            // all of the second filter's rules use NotContains instead.
            Assert.True(cold.AdvancedFilters[0].RuleSet.CualquieraBasta);
            Assert.All(cold.AdvancedFilters[0].RuleSet.Rules, r => Assert.Equal(FilterRuleOperator.Contains, r.Operator));
            Assert.True(cold.AdvancedFilters[1].Halftone);
            Assert.All(cold.AdvancedFilters[1].RuleSet.Rules, r => Assert.Equal(FilterRuleOperator.NotContains, r.Operator));
        }

        [Fact]
        public void ClassifiedFiltersLeaveUnmatchedCategoriesNeutralGray()
        {
            var cold = ViewTemplateFactory.GetTemplatesForDiscipline(TemplateDiscipline.Plumbing).First(t => t.Preset == TemplatePreset.SAN_FloorPlan_ColdWater);
            // Every category under the first classified filter must also have a category override
            // with light gray projection lines, which is what the filters' colours stand out
            // against.
            var filtered = cold.AdvancedFilters[0].Categories;
            Assert.NotEmpty(filtered);
            Assert.All(filtered, c => Assert.Contains(cold.CategoryOverrides, o => o.CategoryName == c && o.Projection.Lines.Color.Equals(ColorRGB.LightGray)));
        }
    
        [Fact]
        public void AssemblyDetailCarriesTheDoorWindowWallAndStairSubcategoryOverrides()
        {
            var assembly = ViewTemplateFactory.GetTemplatesForDiscipline(TemplateDiscipline.Architecture).First(t => t.Preset == TemplatePreset.ARQ_Detail_Assembly);

            // Assert.Equal compares order, and Distinct keeps first appearances, so the overrides
            // must come grouped as doors, windows, walls, then stairs.
            Assert.Equal(new[] { "Puertas", "Ventanas", "Muros", "Escaleras" }, assembly.SubcategoryOverrides.Select(o => o.ParentCategory).Distinct());
            // Eleven overrides over those four parents, each visible and naming at least one
            // built-in id; glass is matched by the windows-glass cut id.
            Assert.Equal(11, assembly.SubcategoryOverrides.Count);
            Assert.Contains(assembly.SubcategoryOverrides, o => o.SubcategoryName == "Vidrio" && o.Ids.Contains("OST_WindowsGlassCut"));
            Assert.All(assembly.SubcategoryOverrides, o => Assert.True(o.Visible && o.Ids.Count > 0));
        }
    }
}
