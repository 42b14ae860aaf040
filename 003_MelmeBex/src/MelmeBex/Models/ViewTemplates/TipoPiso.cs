/*
 * Four kinds of storey with implicit values 0 to 3; Cimentacion is 0 and the default.
 */
namespace MelmeBex.Models.ViewTemplates
{
    public enum TipoPiso
    {
        Cimentacion,
        Piso,
        Azotea,
        Superior
    }

}
