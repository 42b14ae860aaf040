/*
 * Turns raw ownership records into what the interface shows. Analyze normalizes each record's text
 * fields in place, counts the records without an owner and builds two per-person counts with
 * GroupByPerson. FindIdsByOwner then picks ids back out of that same summary, and ToCsv writes it
 * as semicolon-separated text, escaping each field through EscapeField. Blank values become the
 * StringTable.GetString564 text everywhere, so the owner count and the person match both work on
 * one value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using App.Resources;

namespace ViewTemplateDefaults
{
    /// <summary>
    /// Normalización de los valores de ownership y traducción de los datos del
    /// análisis a lo que necesita la interfaz. Aislado de la API para poder
    /// probarlo sin un modelo abierto.
    /// </summary>
    public static class ReportBuilder
    {
        /// <summary>
        /// Texto que se muestra cuando un valor falta o viene vacío.
        /// </summary>
        public const string Vacio = "—";

        /// <summary>
        /// Devuelve el valor pedido, o el texto de vacío si llega en blanco.
        /// Así la interfaz nunca muestra una celda hueca.
        /// </summary>
        public static string NormalizeText(string valor)
        {
            // The value is trimmed both for the blank test and for the return. So "  Ana " becomes
            // "Ana", and "   " or null become the GetString564 text.
            return valor == null || valor.Trim().Length == 0
                ? StringTable.GetString564()
                : valor.Trim();
        }

        /// <summary>
        /// Normaliza una lista cruda y arma los dos desgloses. Cualquier
        /// elemento nulo se omite en vez de romper toda la muestra.
        /// </summary>
        public static ElementSummary Analyze(IEnumerable<ProjectRecord> crudos)
        {
            // A null input yields an empty summary with zero counts rather than null, so callers
            // never need a null check.
            var analisis = new ElementSummary();
            if (crudos == null)
                return analisis;

            foreach (var crudo in crudos)
            {
                if (crudo == null)
                    continue;

                // Se normaliza en el mismo sitio donde se medía, para que la
                // muestra aplicada y el recuento no puedan discrepar.
                crudo.Creador = NormalizeText(crudo.Creador);
                // The records are changed in place, so the caller's own objects also end up
                // holding the normalized text.
                crudo.Propietario = NormalizeText(crudo.Propietario);
                crudo.UltimoCambio = NormalizeText(crudo.UltimoCambio);
                crudo.Categoria = NormalizeText(crudo.Categoria);

                analisis.Elementos.Add(crudo);

                // The comparison runs after normalization, so an owner that arrived as null, empty
                // or whitespace is counted alike. For example, owners "Ana", "  " and null give
                // SinPropietario 2.
                if (crudo.Propietario == StringTable.GetString564())
                    analisis.SinPropietario++;
            }

            // Both breakdowns are built only after the loop, from the filled Elementos, so skipped
            // null records never appear in the counts.
            analisis.PorCreador.AddRange(GroupByPerson(analisis.Elementos.Select(e => e.Creador)));
            analisis.PorUltimoCambio.AddRange(GroupByPerson(analisis.Elementos.Select(e => e.UltimoCambio)));

            return analisis;
        }

        /// <summary>
        /// Elige Ids de la muestra de una persona concreta para aplicarles la
        /// selección. Funciona igual desde ambos desgloses: sirve sea el
        /// recuento por creador o por último cambio.
        /// </summary>
        /// <param name="analisis">Muestra ya leída del modelo.</param>
        /// <param name="persona">Persona a buscar (creador o último cambio).</param>
        /// <param name="porCreador">
        /// true busca en el creador; false, en el último cambio.
        /// </param>
        public static List<long> FindIdsByOwner(ElementSummary analisis, string persona, bool porCreador)
        {
            if (analisis == null || string.IsNullOrEmpty(persona))
                return new List<long>();

            // The match uses the same current-culture, case-insensitive comparison as
            // GroupByPerson, so a name taken from a breakdown row matches every spelling grouped
            // under it. Passing the GetString564 text finds the records whose value was blank.
            // Distinct drops an id that appears more than once in the sample.
            return analisis.Elementos
                .Where(e => string.Equals(
                    porCreador ? e.Creador : e.UltimoCambio,
                    persona,
                    StringComparison.CurrentCultureIgnoreCase))
                // Los elementos de un vínculo se quedan fuera de la selección.
                .Where(e => string.IsNullOrEmpty(e.Vinculo))
                .Select(e => e.Id)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Arma el texto separado por punto y coma con la muestra. El título
        /// con el filtro aplicado va en una primera línea (omitido si no hay
        /// filtro).
        /// </summary>
        public static string ToCsv(
            ElementSummary analisis,
            IReadOnlyList<string> titulo)
        {
            if (analisis == null)
                return string.Empty;

            var sb = new StringBuilder();

            // The title line is written only when titulo has entries, and its parts are joined
            // with the GetString591 text. No row of column names is written.
            if (titulo != null && titulo.Count > 0)
                sb.Append(string.Join(StringTable.GetString591(), titulo.Select(EscapeField))).Append('\n');

            foreach (var e in analisis.Elementos)
            {
                // Each record becomes one line of nine fields in a fixed order ending with
                // Vinculo. The id uses the invariant culture so the locale cannot alter its
                // digits. Changing this order changes what each column means to any reader of the
                // text.
                sb.Append(e.Id.ToString(CultureInfo.InvariantCulture)).Append(';')
                  .Append(EscapeField(e.Categoria)).Append(';')
                  .Append(EscapeField(e.Nombre)).Append(';')
                  .Append(EscapeField(e.Tipo)).Append(';')
                  .Append(EscapeField(e.Workset)).Append(';')
                  .Append(EscapeField(e.Creador)).Append(';')
                  .Append(EscapeField(e.Propietario)).Append(';')
                  .Append(EscapeField(e.UltimoCambio)).Append(';')
                  .Append(EscapeField(e.Vinculo)).Append('\n');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Construye el desglose por persona: cuántos elementos de la muestra
        /// tiene cada una. Mayor a menor, así la persona más frecuente queda
        /// primera.
        /// </summary>
        private static IEnumerable<Occupancy> GroupByPerson(IEnumerable<string> valores)
        {
            // Groups case-insensitively under the current culture and keeps the first spelling met
            // as the key. For example, "ana", "Ana", "Luis" give ana 2, then Luis 1. Equal counts
            // are ordered by name.
            return valores
                .GroupBy(v => v, StringComparer.CurrentCultureIgnoreCase)
                .Select(
                    g => new Occupancy
                    {
                        Persona = g.Key,
                        Cantidad = g.Count()
                    })
                .OrderByDescending(d => d.Cantidad)
                .ThenBy(d => d.Persona, StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Escapa un campo por si tuviera separador, comillas o salto de línea,
        /// para no correr las columnas de la fila siguiente.
        /// </summary>
        private static string EscapeField(string campo)
        {
            // A null field is written as an empty cell instead of failing.
            if (campo == null)
                campo = string.Empty;

            // Fields without a semicolon, double quote or line break are returned unchanged. The
            // rest are wrapped in the GetString2758 text, and each occurrence of that text inside
            // is replaced by the GetString2759 text.
            if (campo.IndexOfAny(new[] { ';', '"', '\n', '\r' }) < 0)
                return campo;

            return StringTable.GetString2758()
                + campo.Replace(StringTable.GetString2758(), StringTable.GetString2759())
                + StringTable.GetString2758();
        }
    }
}
