/*
 * A planar face's orientation by its normal: floor, ceiling, wall, sloped or other.
 */
namespace Finishes
{
    public enum FaceOrientation
    {
        Piso,
        Techo,
        Muro,
        Inclinada,
        Otro
    }
}
