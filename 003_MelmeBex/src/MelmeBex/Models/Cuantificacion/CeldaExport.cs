/*
 * One exported cell: a number with its magnitude (converted per country on export) or a text.
 */
using System.Globalization;

namespace MelmeBex.Models.Cuantificacion
{
    public sealed class CeldaExport
    {
        public string Texto { get; set; } = string.Empty;
        /// <summary>
        /// EsNumero looks only at Numero, so Texto is kept but ToString ignores it whenever a
        /// number is set.
        /// </summary>
        public double? Numero { get; set; }
        public MagnitudTipo Magnitud { get; set; }

        public bool EsNumero => Numero.HasValue;

        public static CeldaExport Vacia() => new CeldaExport();
        public static CeldaExport DeTexto(string texto) => new CeldaExport { Texto = texto ?? string.Empty };
        /// <summary>
        /// Texto gets the invariant-culture form, so 2.5 is stored as "2.5" whatever the machine's
        /// decimal separator.
        /// </summary>
        public static CeldaExport DeNumero(double numero, MagnitudTipo magnitud)
            => new CeldaExport { Numero = numero, Magnitud = magnitud, Texto = numero.ToString(CultureInfo.InvariantCulture) };

        /// <summary>
        /// A null Texto, which only the setter can produce, prints as empty.
        /// </summary>
        public override string ToString() => Numero.HasValue ? Numero.Value.ToString(CultureInfo.InvariantCulture) : Texto ?? string.Empty;
    }
}
