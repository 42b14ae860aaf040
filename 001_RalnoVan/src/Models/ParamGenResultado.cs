/*
 * Counters and lists for one parameter-generation run, filled during the run and shown in the
 * interface as they stand.
 */
using System.Collections.Generic;

namespace RalnoVan.Models
{
    /// <summary>
    /// Informe de una corrida. Se muestra en la GUI tal cual.
    /// </summary>
    public sealed class ParamGenResultado
    {
        public int  PartidasLeidas        { get; set; }
        public int  PartidasConMatch      { get; set; }
        public int  ParametrosCreados     { get; set; }
        public int  ParametrosReutilizados{ get; set; }
        public int  ElementosPoblados     { get; set; }
        public int  ElementosSinPartida   { get; set; }
        public int  GruposAplicados       { get; set; }

        /// Elementos a los que se les volcó su encofrado y/o su acero en sus partidas propias.
        public int  ElementosDesglosados  { get; set; }

        /// Celdas que la operación escribió en el contrato, no solo en el modelo.
        public int  PublicadasAlContrato  { get; set; }
        /// <summary>
        /// TablaCreada and TablaReutilizada are separate flags, and nothing here keeps them
        /// exclusive.
        /// </summary>
        public bool TablaCreada           { get; set; }
        public bool TablaReutilizada      { get; set; }

        /// <summary>
        /// Both lists start empty rather than null, so callers can add to them directly.
        /// </summary>
        public System.Collections.Generic.List<string> Errores     { get; set; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> SinAsignar  { get; set; } = new System.Collections.Generic.List<string>();
    }
}
