/*
 * Carries a category's name, Bic text and id. The strings start empty and Id starts at -1, so a
 * fresh instance has no nulls.
 */
namespace RalnoVan.Models
{
    /// <summary>
    /// Referencia portable de categoría Revit para serializar desde Revit
    /// hacia el frontend embebido.
    /// </summary>
    public sealed class ParamCategoriaRef
    {
        public string Nombre { get; set; } = string.Empty;
        public string Bic { get; set; } = string.Empty;
        public long Id { get; set; } = -1;
    }
}
