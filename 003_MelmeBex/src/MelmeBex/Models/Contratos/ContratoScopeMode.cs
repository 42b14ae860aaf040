/*
 * Whether a contract's scope is taken by level or by budget item.
 */
namespace MelmeBex.Models.Contratos
{
    public enum ContratoScopeMode
    {
        PorNivel = 0,
        PorPartidas = 1,
    }
}
