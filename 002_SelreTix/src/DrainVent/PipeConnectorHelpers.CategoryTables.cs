/*
 * Holds two lookup tables for PipeConnectorHelpers: the categories read as covering surfaces,
 * which are roofs and floors, and the element categories mapped to an OpeningCategory.
 */
using Autodesk.Revit.DB;

namespace DrainVent;

public static partial class PipeConnectorHelpers
{
    private static readonly BuiltInCategory[] CategoriasCubierta =
    {
        BuiltInCategory.OST_Roofs,
        BuiltInCategory.OST_Floors
    };

    /// <summary>
    /// Pairs each Revit category with the OpeningCategory it maps to, for example doors to Puerta.
    /// </summary>
    private static readonly (BuiltInCategory cat, OpeningCategory tipo)[] CategoriasAbertura =
    {
        (BuiltInCategory.OST_Windows, OpeningCategory.Ventana),
        (BuiltInCategory.OST_Doors, OpeningCategory.Puerta),
        (BuiltInCategory.OST_CurtainWallPanels, OpeningCategory.PanelMuroCortina)
    };
}
