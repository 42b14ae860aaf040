/*
 * A shared parameter to create and bind to one category (ParameterDefinitions lists them).
 */
namespace MelmeBex.Models.Cuantificacion
{
    public sealed class ParametroConfig
    {
        public string Guid { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        public ParametroType TipoParametro { get; set; } = ParametroType.Texto;
        public int BuiltInCategoryId { get; set; }
        public bool EsInstancia { get; set; }

        public bool TieneGuid => System.Guid.TryParse(Guid, out _);
    }

    /// <summary>Counts and messages of one CrearParametros run.</summary>
    public sealed class ParameterCreationResult
    {
        public int Creados { get; set; }
        public int Existentes { get; set; }
        public int Errores { get; set; }
        public System.Collections.Generic.List<string> Mensajes { get; } = new System.Collections.Generic.List<string>();
    }

    /// <summary>What CrearTabla made: the schedule, its size and a message for the log.</summary>
    public sealed class ScheduleResultInfo
    {
        public string NombreTabla { get; set; } = string.Empty;
        public long ScheduleId { get; set; }
        public int CantidadCampos { get; set; }
        public int CantidadFilas { get; set; }
        public string Mensaje { get; set; } = string.Empty;
    }
}
