/*
 * Counts of one ramp generation run; the same counts as a stair run.
 */
namespace RalnoVan.Models
{
    /// <summary>Resultado del armado de rampas.</summary>
    public sealed class ResultadoRampRebar : ResultadoAcero
    {
    }
}
