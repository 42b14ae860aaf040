/*
 * Lists the disciplines a dimensioning command can work on, including grids and levels.
 */
namespace MelmeBex.Commands.Acotar
{
    public enum AcotarDiscipline
    {
        Estructuras = 0,
        Arquitectura = 1,
        Grillas = 2,
        Niveles = 3,
    }
}
