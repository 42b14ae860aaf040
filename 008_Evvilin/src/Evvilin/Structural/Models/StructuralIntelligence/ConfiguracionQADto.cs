/*
 * QA check switches, all on by default, with editable lists of allowed family name prefixes and
 * required parameter names.
 */
using System.Collections.Generic;

namespace Evvilin.Structural.Models.StructuralIntelligence
{
    /// <summary>
    /// Configuración de checks de QA (TRUE por defecto)
    /// </summary>
    public sealed class ConfiguracionQADto
    {
        public bool VerificarNomenclatura { get; set; } = true;
        public bool VerificarParametros { get; set; } = true;
        public bool VerificarDuplicados { get; set; } = true;
        public bool VerificarMateriales { get; set; } = true;

        /// <summary>
        /// Each instance gets its own copy of the shared arrays, so editing these lists leaves the
        /// constants and other instances unchanged.
        /// </summary>
        public List<string> PrefijosPermitidos { get; set; } = new(SIConstants.PrefijosValidosFamilias);
        public List<string> ParametrosRequeridos { get; set; } = new(SIConstants.ParametrosRequeridos);
    }
}
