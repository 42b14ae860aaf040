/*
 * Counts of one ApplyProfile run for the final report: categories and filters changed, single
 * changes, whether a view template blocked some, and the seconds taken.
 */
namespace ContractDocuments
{
    public sealed class ColorApplyResult
    {
        public int CategoriesAffected { get; set; }
        public int Cambios { get; set; }
        public bool TemplateBlocked { get; set; }
        public double Segundos { get; set; }

        /// <summary>Se pudo modificar al menos una categoría o filtro.</summary>
        public bool Ok => CategoriesAffected > 0;
    }
}
