/*
 * Matches a named preset against current values. Coincide looks up each of the preset's field
 * names through the supplied delegate and compares both texts as numbers parsed by Numero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MelmeBex.Models.Encofra.Diseno
{
    /// <summary>
    /// Medida predefinida identificada por una clave, con los campos que la
    /// definen y el valor de cada uno.
    /// </summary>
    public sealed class MedidaPredefinida
    {
        public MedidaPredefinida(string clave, IReadOnlyDictionary<string, string> campos)
        {
            Clave = clave;
            Campos = campos;
        }

        public string Clave { get; }
        public IReadOnlyDictionary<string, string> Campos { get; }

        /// <summary>
        /// Todos los campos deben coincidir numéricamente con los valores dados;
        /// si alguno no es un número o diverge, la medida no coincide.
        /// </summary>
        public bool Coincide(Func<string, string> valorDe)
        {
            // A preset with no fields matches any values.
            foreach (KeyValuePair<string, string> campo in Campos)
            {
                double actual, definida;
                if (!Numero(valorDe(campo.Key), out actual) || !Numero(campo.Value, out definida))
                    return false;
                // The tolerance is absolute, so 0.0180000005 still equals 0.018.
                if (Math.Abs(actual - definida) > 1e-6) return false;
            }
            return true;
        }

        /// <summary>
        /// Null becomes empty and fails to parse. A comma becomes a point, so "2,5" reads as 2.5,
        /// but "1,000.5" turns into "1.000.5" and fails.
        /// </summary>
        public static bool Numero(string texto, out double valor)
            => double.TryParse((texto ?? string.Empty).Trim().Replace(',', '.'),
                               NumberStyles.Float, CultureInfo.InvariantCulture, out valor);
    }
}
