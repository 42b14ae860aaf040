/*
 * Which side of the axis between two supports a wall is laid on.
 */
namespace ViewTemplateDefaults
{
    public enum WallSide { Izquierda, Centro, Derecha }
}
