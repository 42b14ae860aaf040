/*
 * Name rules of the filter manager: expanding the name pattern of new filters ({Valor},
 * {Parametro}, {Categoria}, {N}), keeping planned names unique, checking that a name is one the
 * host accepts, and working out batch rename proposals with their state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalnoVan.Models
{
    /// <summary>
    /// The chosen case change is applied after find and replace; Titulo lowercases the text first,
    /// so an all-caps word such as "MURO" still comes out as "Muro".
    /// </summary>
    internal enum CasoRenombrado
    {
        SinCambio,
        Mayusculas,
        Minusculas,
        Titulo,
    }

    /// <summary>
    /// Renombrar tests these states in the order Vacio, Invalido, SinCambio, Duplicado, Ok, and the
    /// first match wins.
    /// </summary>
    internal enum EstadoRenombrado
    {
        Ok,
        SinCambio,
        Duplicado,
        Vacio,
        Invalido,
    }

    /// <summary>Opciones de la pestaña renombrar.</summary>
    internal sealed class OpcionesRenombrado
    {
        public string Buscar { get; set; } = string.Empty;
        public string Reemplazar { get; set; } = string.Empty;
        public bool UsarRegex { get; set; }
        public bool DistinguirMayusculas { get; set; }
        public string Prefijo { get; set; } = string.Empty;
        public string Sufijo { get; set; } = string.Empty;
        public CasoRenombrado Caso { get; set; }
        public bool Numerar { get; set; }
        public int NumeroInicial { get; set; } = 1;
        /// <summary>
        /// Width of the zero-padded number, with values below 1 treated as 1: with 2, the number 7
        /// gives "07", while 123 stays "123".
        /// </summary>
        public int Digitos { get; set; } = 2;
        public bool NumeroAlInicio { get; set; } = true;
        public string Separador { get; set; } = string.Empty;
        public bool LimpiarEspacios { get; set; }
    }

    /// <summary>Nombre propuesto para un filtro marcado.</summary>
    internal sealed class PropuestaRenombrado
    {
        public long Id { get; set; }
        public string Actual { get; set; } = string.Empty;
        public string Nuevo { get; set; } = string.Empty;
        public EstadoRenombrado Estado { get; set; }
    }

    internal static class PatronFiltro
    {
        /// <summary>Filter names are told apart without regard to case.</summary>
        public static readonly StringComparer Comparador = StringComparer.OrdinalIgnoreCase;

        // Caracteres que el host no admite en nombres de filtro.
        private static readonly char[] Prohibidos = { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' };

        public static string Expandir(string patron, string valor, string parametro, string categoria, int n)
        {
            // A blank pattern falls back to {Valor}, so the name is the value alone.
            string p = string.IsNullOrWhiteSpace(patron) ? "{Valor}" : patron;
            p = Reemplazar(p, "{Valor}", valor);
            p = Reemplazar(p, "{Parametro}", parametro);
            p = Reemplazar(p, "{Categoria}", categoria);
            p = Reemplazar(p, "{N}", n.ToString(CultureInfo.InvariantCulture));
            return p.Trim();
        }

        /// <summary>
        /// The token is escaped so its braces match literally and case is ignored; any "$" in the
        /// value is doubled so it is inserted as written rather than read as a group reference, and
        /// a null value inserts nothing.
        /// </summary>
        private static string Reemplazar(string s, string token, string valor)
            => Regex.Replace(s, Regex.Escape(token), (valor ?? string.Empty).Replace("$", "$$"), RegexOptions.IgnoreCase);

        /// <summary>The name itself when free, otherwise the first free "name (k)" from k = 2.</summary>
        public static string Unico(string nombre, ISet<string> usados)
        {
            // Lookups follow the set's own comparer; for example, with "Muros" and "Muros (2)"
            // taken, the loop returns "Muros (3)".
            if (!usados.Contains(nombre)) return nombre;
            for (int k = 2; ; k++)
            {
                string c = nombre + " (" + k.ToString(CultureInfo.InvariantCulture) + ")";
                if (!usados.Contains(c)) return c;
            }
        }

        public static bool Valido(string nombre)
            => !string.IsNullOrWhiteSpace(nombre) && nombre.IndexOfAny(Prohibidos) < 0;

        public static bool RegexValido(string patron)
        {
            // A malformed pattern throws ArgumentException, and a null one throws
            // ArgumentNullException, which derives from it; both give false.
            try { _ = new Regex(patron); return true; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// One proposal per marked filter, in the order given; the number runs with that order.
        /// A new name equal to another filter's name (one not renamed away) or to an earlier
        /// proposal is a duplicate.
        /// </summary>
        public static List<PropuestaRenombrado> Renombrar(
            IList<(long Id, string Nombre)> marcados,
            IEnumerable<(long Id, string Nombre)> todos,
            OpcionesRenombrado op)
        {
            // The names of filters that are not being renamed count as taken, case-insensitively;
            // the current names of marked filters start free, so two marked filters can trade
            // names.
            var ids = new HashSet<long>(marcados.Select(m => m.Id));
            var ocupados = new HashSet<string>(todos.Where(t => !ids.Contains(t.Id)).Select(t => t.Nombre), Comparador);
            var resultado = new List<PropuestaRenombrado>();

            for (int i = 0; i < marcados.Count; i++)
            {
                (long id, string actual) = marcados[i];
                // The number depends only on position, so with NumeroInicial 1 the third marked
                // filter gets 3, whatever the earlier states were.
                string nuevo = Transformar(actual ?? string.Empty, op, op.NumeroInicial + i);

                EstadoRenombrado estado;
                // Blank is tested before Valido, which would also reject it, so that an empty
                // result gets its own state.
                if (nuevo.Trim().Length == 0) estado = EstadoRenombrado.Vacio;
                else if (!Valido(nuevo)) estado = EstadoRenombrado.Invalido;
                else if (string.Equals(nuevo, actual, StringComparison.Ordinal)) estado = EstadoRenombrado.SinCambio;
                else if (ocupados.Contains(nuevo)) estado = EstadoRenombrado.Duplicado;
                else estado = EstadoRenombrado.Ok;

                // An Ok proposal reserves its new name; any other proposal reserves its current
                // name, since that filter keeps it, so a later proposal that lands on either name
                // is a Duplicado.
                ocupados.Add(estado == EstadoRenombrado.Ok ? nuevo : actual ?? string.Empty);
                resultado.Add(new PropuestaRenombrado { Id = id, Actual = actual ?? string.Empty, Nuevo = nuevo, Estado = estado });
            }
            return resultado;
        }

        private static string Transformar(string nombre, OpcionesRenombrado op, int numero)
        {
            string s = nombre;
            // An empty search text skips replacing altogether.
            if (op.Buscar.Length > 0)
            {
                // In regex mode the replacement keeps its "$1"-style substitutions, while the
                // plain branch escapes both the search text and the "$" in the replacement.
                if (op.UsarRegex)
                    s = Regex.Replace(s, op.Buscar, op.Reemplazar,
                                      op.DistinguirMayusculas ? RegexOptions.None : RegexOptions.IgnoreCase);
                else
                    s = Regex.Replace(s, Regex.Escape(op.Buscar), op.Reemplazar.Replace("$", "$$"),
                                      op.DistinguirMayusculas ? RegexOptions.None : RegexOptions.IgnoreCase);
            }

            // Casing follows the current culture.
            s = op.Caso switch
            {
                CasoRenombrado.Mayusculas => s.ToUpper(CultureInfo.CurrentCulture),
                CasoRenombrado.Minusculas => s.ToLower(CultureInfo.CurrentCulture),
                CasoRenombrado.Titulo     => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(s.ToLower(CultureInfo.CurrentCulture)),
                _                         => s,
            };

            if (op.Numerar)
            {
                string num = numero.ToString("D" + Math.Max(1, op.Digitos).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                // For example, number 3 with Digitos 2, separator "-" and the number at the start
                // turns "Muro" into "03-Muro".
                s = op.NumeroAlInicio ? num + op.Separador + s : s + op.Separador + num;
            }

            s = op.Prefijo + s + op.Sufijo;
            // Runs of whitespace, including those added by the prefix, suffix or separator, become
            // one space, and the ends are trimmed.
            if (op.LimpiarEspacios) s = Regex.Replace(s, @"\s+", " ").Trim();
            return s;
        }
    }
}
