/*
 * Turns quantities kept in SI into the figures and unit labels shown to the user. It switches to
 * feet, square feet, cubic yards, pounds and inches only when the injected EsImperial delegate
 * says so. Factor picks a multiplier per magnitude, Valor and Metrado apply it, and Simbolo,
 * Encabezado and Unidad produce the matching labels. A number and its header agree as long as both
 * read the flag at the same moment. The flag is static shared state, so replacing the delegate
 * changes the output for every caller at once.
 */
using System;
using System.Text.RegularExpressions;

namespace MelmeBex.Models.Cuantificacion
{
    /// <summary>
    /// Conversión de los metrados —guardados y calculados SIEMPRE en SI (m, m², m³, kg) y nunca
    /// alterados por esta presentación— a las unidades del país activo. Perú mide en metros; los
    /// demás, como Estados Unidos, en unidades imperiales. Es de presentación: va igual para la
    /// cuantificación de Revit y para las ventanas de metrados, pero el cálculo en bruto queda
    /// intacto y los totales de presupuesto del motor no se rehacen por aquí.
    /// </summary>
    public static class UnidadesPais
    {
        public const double PiesPorMetro = 3.280839895;       // 1 m = 3,280839895 ft (longitud internacional)
        public const double Pies2PorMetro2 = 10.76391042;     // 1 m² = 10,76391042 ft²
        public const double Yardas3PorMetro3 = 1.307950619;   // 1 m³ = 1,307950619 yd³
        public const double LibrasPorKg = 2.204622622;        // 1 kg = 2,20462 lb
        public const double PulgadasPorMm = 0.03937007874015748; // 1 mm = 0,03937 in

        // true si el país muestra unidades imperiales. Lo inyecta el presentador que conoce el
        // país (VisorMetradosWindow, cuyo INombres es el activo); por defecto todo va en el SI.
        public static Func<bool> EsImperial { get; set; } = () => false;

        private static bool Imperial
        {
            // If the injected delegate throws, the display falls back to SI instead of passing the
            // error on.
            get { try { return EsImperial(); } catch { return false; } }
        }

        /// <summary>Factor SI→país de la magnitud. 1 si el país muestra el SI.</summary>
        public static double Factor(MagnitudTipo magnitud)
        {
            if (!Imperial) return 1.0;
            switch (magnitud)
            {
                case MagnitudTipo.Longitud: return PiesPorMetro;
                case MagnitudTipo.Area: return Pies2PorMetro2;
                case MagnitudTipo.Volumen: return Yardas3PorMetro3;
                case MagnitudTipo.Masa: return LibrasPorKg;
                case MagnitudTipo.Menor: return PulgadasPorMm;
            }
            // Reached for Conteo and any other magnitude not listed, so counts are never scaled.
            return 1.0;
        }

        /// <summary>Símbolo canónico de la magnitud.</summary>
        public static string Simbolo(MagnitudTipo magnitud)
        {
            bool imp = Imperial;
            switch (magnitud)
            {
                case MagnitudTipo.Longitud: return imp ? "ft" : "m";
                case MagnitudTipo.Area: return imp ? "ft²" : "m2";
                case MagnitudTipo.Volumen: return imp ? "yd³" : "m3";
                case MagnitudTipo.Masa: return imp ? "lb" : "kg";
                case MagnitudTipo.Menor: return imp ? "in" : "mm";
            }
            // Conteo has no symbol; Encabezado treats this empty result as a signal to leave the
            // label alone.
            return string.Empty;
        }

        /// <summary>Valor convertido. La conversión es una multiplicación lineal, así que el
        /// agregado (Σ) se calcula en SI y se convierte al final: aquí no hace falta tocar nada
        /// para que el subtotal siga cerrando.</summary>
        public static double Valor(double valorSi, MagnitudTipo magnitud) => valorSi * Factor(magnitud);

        /// <summary>
        /// Matches only a unit in parentheses at the very end of the label, optionally followed by
        /// spaces. A label such as "Ancho (m) total" or "Área (cm)" is left unchanged.
        /// </summary>
        private static readonly Regex UnidadEntreParentesis = new Regex(
            @"\((m|ml|m2|m²|m3|m³|kg|mm)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Etiqueta de un encabezado de tabla con la unidad reconvertida ("Ancho (m)" →
        /// "Ancho (ft)").</summary>
        public static string Encabezado(string etiqueta, MagnitudTipo magnitud)
        {
            if (string.IsNullOrEmpty(etiqueta) || !Imperial) return etiqueta;
            string s = Simbolo(magnitud);
            if (s.Length == 0) return etiqueta;
            // Replaces whatever SI unit was in the parentheses with the symbol of the given
            // magnitude, so the caller must pass the magnitude of that column: "Ancho (m)" with
            // Longitud becomes "Ancho (ft)".
            return UnidadEntreParentesis.Replace(etiqueta, "(" + s + ")");
        }

        /// <summary>Unidad mostrable de una unidad de metrado: su equivalente imperial si el país
        /// lo usa; con "und"/"pto", sin tocar. Tolera "m2"/"m²" y "m3"/"m³". Si la unidad no
        /// describe una magnitud física reconocida, la devuelve tal cual.</summary>
        public static string Unidad(string unidad)
        {
            var m = UnidadesMetrado.MagnitudDe(unidad);
            // In SI mode the unit text is returned as given, not normalised, so "m²" stays "m²"
            // even though Simbolo would say "m2".
            if (!Imperial || m == null || m == MagnitudTipo.Conteo) return unidad ?? string.Empty;
            return Simbolo(m.Value);
        }

        /// <summary>Valor en SI → en la unidad del país, para una unidad de metrado. Las partidas
        /// de conteo ("und"/"pto") no tienen magnitud física: pasan tal cual, sin tocar.</summary>
        public static double Metrado(double valorSi, string unidad)
        {
            var m = UnidadesMetrado.MagnitudDe(unidad);
            // Example in imperial mode: 2.5 with unit "m" maps to Longitud and gives 2.5 ×
            // 3.280839895 ≈ 8.2021. With "und" the magnitude is Conteo, Factor gives 1 and the
            // value is unchanged.
            return m == null ? valorSi : Valor(valorSi, m.Value);
        }
    }
}
