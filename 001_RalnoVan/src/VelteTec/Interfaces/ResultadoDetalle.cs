/*
 * Outcome of DetailService (DetalleInfo.Resultado).
 */
namespace RalnoVan.VelteTec.Interfaces
{
    public enum ResultadoDetalle { Error, Hecho, SinTipo, VistaNoAdmite }
}
