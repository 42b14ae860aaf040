/*
 * Outcome of CropService.Ajustar (RecorteInfo.Resultado).
 */
namespace RalnoVan.VelteTec.Interfaces
{
    public enum ResultadoRecorte { Error, Hecho, SinElementos, VistaNoAdmite }
}
