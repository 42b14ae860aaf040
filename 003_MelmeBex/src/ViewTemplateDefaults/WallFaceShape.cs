/*
 * The shape of a wall face: flat (plumb or inclined) or curved.
 */
namespace ViewTemplateDefaults
{
    public enum WallFaceShape
    {
        Plana,
        Inclinada,
        Curva
    }
}
