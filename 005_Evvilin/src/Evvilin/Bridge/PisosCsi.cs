/*
 * Turns unordered level name/elevation pairs into story data. The lowest elevation becomes Base,
 * and every higher level at least 1 mm above the last kept one becomes a story whose height is
 * that difference. Names are sanitized by Limpio and made unique, ignoring case, by appending _2,
 * _3 and so on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvilin.Bridge
{
    /// <summary>
    /// Los niveles CSI del puente (terreno natural, excavado, subrasante, rellenado) son
    /// PISOS de ETABS: se derivan de las cotas tal como vienen, sin sumar ni
    /// restar nada. El piso mas bajo es la base; cada nivel superior guarda su
    /// diferencia de cota respecto del inmediato inferior. Esta clase no toca COM:
    /// recibe el par nombre/cota y entrega los pisos ya listos.
    /// </summary>
    public sealed class PisosCsi
    {
        /// <summary>Holgura en metros para decidir que dos cotas son el mismo nivel (1 mm).</summary>
        public const double ToleranciaM = 1e-3;

        /// <summary>Pisos arriba de la base, nombre y altura, en orden ascendente de cota.</summary>
        public string[] Nombres = Array.Empty<string>();
        /// <summary>
        /// Alturas[i] is the height of Nombres[i], so both arrays always have the same length.
        /// </summary>
        public double[] Alturas = Array.Empty<double>();

        /// <summary>Cota del piso mas bajo (la base).</summary>
        public double Base;

        /// <summary>True cuando hay al menos un piso ademas de la base.</summary>
        public bool Validos => Nombres.Length > 0;

        /// <summary>
        /// Construye los pisos desde los niveles recibidos (en cualquier orden, cotas en
        /// metros). Los niveles que caen a menos de <see cref="ToleranciaM"/> del ultimo nivel
        /// tomado se descartan; los nombres se sanean y se desambiguan cuando repiten.
        /// </summary>
        public static PisosCsi Desde(IEnumerable<(string Nombre, double Cota)>? niveles)
        {
            List<(string Nombre, double Cota)> orden = (niveles ?? Enumerable.Empty<(string, double)>())
                .OrderBy(n => n.Cota).ToList();
            var res = new PisosCsi();
            // With fewer than two levels there is no story above a base, so Validos is false and
            // Base stays 0.
            if (orden.Count < 2) return res;

            // The base's name is reserved first, so a story that repeats it gets a suffix.
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Limpio(orden[0].Nombre) };
            var nombres = new List<string>();
            var alturas = new List<double>();
            res.Base = orden[0].Cota;
            double anterior = res.Base;
            for (int i = 1; i < orden.Count; i++)
            {
                // Example: levels 98.5, 98.5005, 100.0 and 101.2 give Base 98.5, skip 98.5005 (0.5
                // mm above), then heights 1.5 and 1.2. Because anterior moves only on kept levels,
                // a skipped level's rise counts toward the next story's height.
                double dif = orden[i].Cota - anterior;
                if (dif < ToleranciaM) continue; // mismo nivel que el inmediato inferior
                string baseNom = Limpio(orden[i].Nombre);
                string nom = baseNom;
                // Adds _2, _3 and so on until HashSet.Add succeeds, so "Nivel" twice becomes
                // "Nivel" and "Nivel_2". The suffix goes on after Limpio's 48-character cut.
                for (int k = 2; !usados.Add(nom); k++) nom = baseNom + "_" + k.ToString(CultureInfo.InvariantCulture);
                nombres.Add(nom);
                alturas.Add(dif);
                anterior = orden[i].Cota;
            }
            res.Nombres = nombres.ToArray();
            res.Alturas = alturas.ToArray();
            return res;
        }

        /// <summary>Nombre de piso seguro para ETABS: solo letras, digitos, espacio, guion y guion
        /// bajo (lo demas pasa a guion bajo); nunca vacio; recortado a 48 caracteres.</summary>
        public static string Limpio(string? nombre)
        {
            var sb = new System.Text.StringBuilder();
            string orig = (nombre ?? string.Empty).Trim();
            for (int i = 0; i < orig.Length; i++)
            {
                char c = orig[i];
                // char.IsLetterOrDigit accepts accented letters, so "Cota Ñ" is kept as is, while
                // " Sub-rasante (m) " becomes "Sub-rasante _m_".
                sb.Append(char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' ? c : '_');
            }
            string r = sb.ToString().Trim();
            // A name that was null, empty or only spaces becomes "Piso".
            if (r.Length == 0) r = "Piso";
            return r.Length > 48 ? r.Substring(0, 48) : r;
        }
    }
}
