/*
 * Category names used to pick elements for quantity takeoff. They are plain English strings, so
 * any lookup by name only matches categories whose name text is exactly equal to them.
 */
namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Nombres de categorías de Revit para metrados.
    /// </summary>
    public static class CategoriasRevit
    {
        public const string StructuralColumns = "Structural Columns";
        public const string StructuralFraming = "Structural Framing";
        public const string Floors = "Floors";
        public const string Walls = "Walls";
        public const string StructuralFoundation = "Structural Foundations";
        public const string Stairs = "Stairs";
        public const string Rebar = "Structural Rebar";
        public const string Doors = "Doors";
        public const string Windows = "Windows";
        /// <summary>
        /// PipeCurves holds the text "Pipes", not the field's own name.
        /// </summary>
        public const string PipeCurves = "Pipes";
        public const string Conduits = "Conduits";
        public const string LightingFixtures = "Lighting Fixtures";
    }
}
