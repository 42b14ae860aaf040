/*
 * Gives each element signature a mark that does not clash with names already used, following the
 * last series it has seen, such as C1, C2, C3. Registrar records known marks and picks up their
 * prefix and number. Para then returns the mark already linked to a signature, or assigns the
 * existing name, the next number in the series, or a size-based name made unique. Used names are
 * compared without case; signatures are compared exactly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RalnoVan.Helpers.ColumnPlacer
{
    /// <summary>Genera C1, C2, C3…, continuando la serie registrada y evitando los nombres ya usados.</summary>
    public sealed class NombresAutomaticos
    {
        /// <summary>
        /// It splits off the trailing digits: "C12" gives prefix "C" and number 12, and "P-007"
        /// gives "P-" and "007".
        /// </summary>
        private static readonly Regex Serie = new Regex(@"^(.*?)(\d+)$", RegexOptions.Compiled);
        private readonly HashSet<string> _usados;
        private readonly Dictionary<string, string> _porFirma = new Dictionary<string, string>(StringComparer.Ordinal);
        private string? _prefijo;
        private int _ultimo;
        private int _digitos = 1;

        public NombresAutomaticos(IEnumerable<string> existentes)
        {
            _usados = new HashSet<string>(existentes, StringComparer.OrdinalIgnoreCase);
        }

        public void Usar(string? nombre)
        {
            if (!string.IsNullOrWhiteSpace(nombre)) _usados.Add(nombre.Trim());
        }

        public void Registrar(string firma, string nombre)
        {
            nombre = (nombre ?? string.Empty).Trim();
            // An empty name removes the signature's mark, but names already reserved stay
            // reserved.
            if (nombre.Length == 0) { _porFirma.Remove(firma); return; }
            _porFirma[firma] = nombre;
            _usados.Add(nombre);
            Match m = Serie.Match(nombre);
            // The name is reserved even when it has no trailing number, or when the number does
            // not fit in an int; in those cases the series is left as it was.
            if (!m.Success || !int.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int n)) return;
            string prefijo = m.Groups[1].Value;
            // A new prefix restarts the series at this number; the same prefix keeps the highest
            // number seen so far.
            if (_prefijo is null || !string.Equals(_prefijo, prefijo, StringComparison.OrdinalIgnoreCase)) { _prefijo = prefijo; _ultimo = n; }
            else _ultimo = Math.Max(_ultimo, n);
            // The digit width always follows the name registered last: after "C007" new marks are
            // padded to three digits.
            _digitos = m.Groups[2].Value.Length;
        }

        /// <summary>Devuelve la marca ya reservada para la firma o asigna una: la existente, la siguiente de la serie o una por medidas.</summary>
        public string Para(string firma, string? existente, Func<string> porMedidas)
        {
            if (_porFirma.TryGetValue(firma, out string? nombre)) return nombre;
            // A given existing name is used as it stands, without a uniqueness check. The
            // size-based name is used only when no series has been registered.
            nombre = !string.IsNullOrWhiteSpace(existente) ? existente.Trim()
                : _prefijo is not null ? Siguiente()
                : Unico(porMedidas());
            _porFirma[firma] = nombre;
            _usados.Add(nombre);
            return nombre;
        }

        private string Siguiente()
        {
            string nombre;
            // Example: with prefix "C", last number 7 and width 3, the next mark is "C008";
            // numbers already in use are skipped.
            do { _ultimo++; nombre = _prefijo + _ultimo.ToString(new string('0', Math.Max(1, _digitos)), CultureInfo.InvariantCulture); }
            while (_usados.Contains(nombre));
            return nombre;
        }

        private string Unico(string nombre)
        {
            if (!_usados.Contains(nombre)) return nombre;
            // There is no upper limit: it counts up from " (2)" until it finds a free name.
            for (int i = 2; ; i++)
            {
                string candidato = nombre + " (" + i + ")";
                if (!_usados.Contains(candidato)) return candidato;
            }
        }
    }
}
