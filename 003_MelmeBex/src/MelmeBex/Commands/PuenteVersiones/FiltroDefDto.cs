/*
 * Transfer objects for a filter definition: a name, category ids as integers, a Union value
 * defaulting to "Y", and a list of rules.
 */
using System.Collections.Generic;

namespace MelmeBex.Commands.PuenteVersiones
{
    public sealed class FiltroDefDto
    {
        public string Nombre { get; set; } = "";
        public List<int> Categorias { get; set; } = new List<int>();
        public string Union { get; set; } = "Y";
        public List<ReglaDto> Reglas { get; set; } = new List<ReglaDto>();
    }

    /// <summary>
    /// Each rule names a parameter by name, and optionally by id and group, with an operator
    /// defaulting to "Igual". Its value is held in Txt, DoubleValue or IntValue, and the numeric
    /// ones are nullable.
    /// </summary>
    public sealed class ReglaDto
    {
        public string ParameterName { get; set; }
        public string Operator { get; set; } = "Igual";
        public string Txt { get; set; }
        public double? DoubleValue { get; set; }
        public int? IntValue { get; set; }
        public int? ParameterId { get; set; }
        public string ParameterGroup { get; set; }
    }
}
