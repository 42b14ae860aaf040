/*
 * The shape of a wall face: flat or curved.
 */
namespace ViewTemplateDefaults
{
    public enum WallFaceShape
    {
        Plana,
        Curva
    }
}
