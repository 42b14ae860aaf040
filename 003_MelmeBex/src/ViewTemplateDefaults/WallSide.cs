/*
 * Which face of a wall its location line follows: left, centre or right.
 */
namespace ViewTemplateDefaults
{
    public enum WallSide
    {
        Izquierda,
        Centro,
        Derecha
    }
}
