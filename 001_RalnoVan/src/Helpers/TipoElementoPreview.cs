/*
 * The kind of element the rebar windows preview and suggest for.
 */
namespace RalnoVan.Helpers
{
    public enum TipoElementoPreview
    {
        Escalera,
        Columna,
        Placa,
        Viga
    }
}
