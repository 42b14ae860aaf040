/*
 * Outcome of DimensionService (AcotadoInfo.Resultado).
 */
namespace RalnoVan.VelteTec.Interfaces
{
    public enum ResultadoAcotado { Error, Correcto, Existente, SinReferencias, VistaNoAdmite }
}
