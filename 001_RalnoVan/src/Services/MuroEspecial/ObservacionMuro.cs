/*
 * Holds one engine notice: a key, a severity level, an optional steel group and the values for its
 * message, defaulting to empty text and data.
 */
using System;

namespace RalnoVan.Services.MuroEspecial
{
    /// <summary>
    /// Un aviso del motor: su clave, su nivel, el acero al que se refiere (si lo hay) y los datos para armar el mensaje.
    /// </summary>
    public sealed class ObservacionMuro
    {
        public string Clave { get; set; } = "";
        public NivelRevision Nivel { get; set; }
        public GrupoMuro? Grupo { get; set; }
        public object[] Datos { get; set; } = Array.Empty<object>();
    }
}
