/*
 * Which side a level is viewed from; LookingDown is 0 and the default.
 */
namespace MelmeBex.Models.ViewTemplates
{
    public enum UnderlyingOrientation
    {
        LookingDown, //cota mas baja.
        LookingUp // cota mas alta.
    }
}
