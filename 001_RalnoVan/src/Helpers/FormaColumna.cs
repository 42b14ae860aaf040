/*
 * The plan shape of a column outline read from a CAD drawing (see FeelingArmature).
 */
namespace RalnoVan.Helpers
{
    public enum FormaColumna
    {
        Rectangular,
        Circular,
        LShape,
        TShape
    }
}
