/*
 * Actions on modelled formwork: reload, send or delete.
 */
namespace MelmeBex.Models.EncofraModelado
{
    public enum EncofraAccion
    {
        Recargar = 0,
        Enviar = 1,
        Borrar = 2,
    }
}
