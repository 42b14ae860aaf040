/*
 * Pipe system group a template filter shows (Otro when the system fits none).
 */
namespace ContractDocuments
{
    public enum PipeSystem
    {
        AguaFria,
        AguaCaliente,
        ContraIncendios,
        Desague,
        Ventilacion,
        Pluvial,
        Gas,
        Otro
    }
}
