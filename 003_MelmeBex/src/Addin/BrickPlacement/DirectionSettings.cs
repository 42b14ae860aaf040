/*
 * Which way the joists of a ribbed slab run: chosen automatically from the slab, or along the
 * model's X or Y axis.
 */
namespace Addin.BrickPlacement
{
    public enum DirectionSettings
    {
        Automatica,
        EjeX,
        EjeY
    }
}
