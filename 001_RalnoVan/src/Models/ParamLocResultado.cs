/*
 * Counters and errors for one run of the axis and floor locator; the error list starts empty.
 */
using System.Collections.Generic;

namespace RalnoVan.Models
{
    /// <summary>Resultado del localizador de ejes y pisos.</summary>
    public sealed class ParamLocResultado
    {
        public int Elementos          { get; set; }
        public int Escritos           { get; set; }
        public int SinUbicacion       { get; set; }
        public int ParametrosCreados      { get; set; }
        public int ParametrosReutilizados { get; set; }
        public List<string> Errores { get; set; } = new List<string>();
    }
}
