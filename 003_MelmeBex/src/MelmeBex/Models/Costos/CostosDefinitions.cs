/*
 * Definitions for cost estimates: labels recording where a quantity came from, kinds of audited
 * change, and resource types used in unit-price analysis.
 */
namespace MelmeBex.Models.Costos
{
    /// <summary>
    /// AceroParametro and EncofradoParametro hold the same text, so a stored label alone does not
    /// say whether it was steel or formwork.
    /// </summary>
    public static class FuenteMetrado
    {
        public const string AceroModelado = "Refuerzo modelado";
        public const string AceroParametro = "Parámetro";
        public const string AceroEstimado = "Cuantía estimada";
        public const string EncofradoGeometria = "Geometría";
        public const string EncofradoParametro = "Parámetro";
        public const string EncofradoNoDisponible = "No disponible";
    }

    public enum TipoAuditoriaCostos
    {
        CrearPartida = 0,
        ModificarPartida = 1,
        EliminarPartida = 2,
        CrearAPU = 3,
        ModificarAPU = 4,
        ModificarRecursoAPU = 5,
        ModificarPrecioInsumo = 6,
        ImportarPresupuesto = 7,
        ExportarPresupuesto = 8,
        AplicarReajuste = 9,
        Otro = 10,
    }

    public enum TipoInsumo
    {
        ManoObra = 0,
        Material = 1,
        Equipo = 2,
        Subcontrato = 3,
    }
}
