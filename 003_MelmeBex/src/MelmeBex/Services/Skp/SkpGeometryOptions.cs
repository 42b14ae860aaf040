/*
 * Switches of the SketchUp geometry pipeline. Subdivision of curved meshes before they become
 * family geometry is on unless a caller turns it off.
 */
namespace MelmeBex.Services.Skp
{
    public static class SkpGeometryOptions
    {
        public static bool EnableSubdivision { get; set; } = true;
    }
}
