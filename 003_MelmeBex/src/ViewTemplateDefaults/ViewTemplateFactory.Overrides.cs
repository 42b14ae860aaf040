/*
 * The shared override lists that several ViewTemplateFactory builders append: BuildCategoryOverrides
 * gives one entry per architecture category with the visibility asked for, and
 * CreateSubcategoryOverrides the door, window, wall and stair subcategory entries. CommonWorkSets
 * names the MEP worksets the classified filters key on.
 */
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Models.ViewTemplates;

namespace ViewTemplateDefaults
{
    public static partial class ViewTemplateFactory
    {
        private static IEnumerable<CategoryOverrideSettings> BuildCategoryOverrides(bool visible)
        {
            return DisciplineCategories.Architecture.Select(categoria => new CategoryOverrideSettings(categoria, visible));
        }

        private static List<SubcategoryOverride> CreateSubcategoryOverrides()
        {
            return new List<SubcategoryOverride>
            {
                SubcategoryOverride.DoorFrame(), SubcategoryOverride.DoorPanel(), SubcategoryOverride.DoorGlass(),
                SubcategoryOverride.WindowFrame(), SubcategoryOverride.WindowGlass(), SubcategoryOverride.WindowSill(),
                SubcategoryOverride.WallSweep(), SubcategoryOverride.WallReveal(),
                SubcategoryOverride.StairRiser(), SubcategoryOverride.StairTread(), SubcategoryOverride.StairStringer(),
            };
        }
    }

    public static class CommonWorkSets
    {
        public const string InstalacionesSuministro = "Instalaciones suministro";
        public const string InstalacionesRetorno = "Instalaciones retorno";
        public const string InstalacionesExtraccion = "Instalaciones extracción";
        public const string InstalacionesFontaneria = "Instalaciones fontanería";
    }
}
