/*
 * Outcome of an export: whether it worked, a message, the file written, how many elements went in,
 * and the errors met on the way.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados
{
    public class ResultadoOperacionDto
    {
        public bool Exitoso { get; set; }
        public string Mensaje { get; set; } = string.Empty;
        public string RutaArchivo { get; set; } = string.Empty;
        public int ElementosProcesados { get; set; }
        public List<string> Errores { get; set; } = new List<string>();
    }
}
