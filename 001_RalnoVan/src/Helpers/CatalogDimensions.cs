/*
 * Which of the dimensions asked of CatalogBuilder a sized type must take: with Ancho only the first
 * (the width) is required and the others are set where the type has them; with Both every one is.
 */
namespace RalnoVan.Helpers
{
    public enum CatalogDimensions
    {
        Ancho = 1,
        Both = 2,
    }
}
