/*
 * What a frame run builds: only the basic walls, or the complete frame (portico).
 */
namespace ViewTemplateDefaults
{
    public enum WallMode
    {
        BasicWalls,
        CompletePortico
    }
}
