/*
 * The bond strategy as the course layout engine sees it: the bond it stands for, the wall thickness
 * it gives, a validation of the brick and the pattern of each course. BrickBondStrategy implements it.
 */
using MelmeBex.Models.SmartBrick;

#nullable enable

namespace App.Masonry
{
    public interface IBondStrategy
    {
        BrickBond Bond { get; }

        string Nombre { get; }

        double GetThickness(Ladrillo l);

        HiladaPatron BuildCourse(int ordinal, Ladrillo l);

        string? Validate(Ladrillo l);
    }
}
