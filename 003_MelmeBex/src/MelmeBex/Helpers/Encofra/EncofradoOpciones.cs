/*
 * Reads the full-modelling option from input parameters: true only when the "ModeladoCompleto"
 * entry holds boolean true, otherwise false.
 */
using System.Collections.Generic;

namespace MelmeBex.Helpers.Encofra
{
    /// <summary>Clave unica del parametro de entrada "ModeladoCompleto".</summary>
    public static class EncofradoOpciones
    {
        public const string ModeladoCompleto = "ModeladoCompleto";

        public static bool Completo(IDictionary<string, object> parametros)
        {
            return parametros != null && parametros.TryGetValue(ModeladoCompleto, out var o) && o is bool v && v;
        }
    }
}
