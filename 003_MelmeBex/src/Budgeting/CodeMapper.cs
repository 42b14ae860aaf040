/*
 * Chooses a budget item code for a model element. It tries the element's sealed item through
 * QuantityCodeMapper first, then the first keyword rule of the element's simple category whose
 * keywords appear in its accent-free upper-case text, and otherwise returns the caller's fallback
 * code. Rules come from reglas.json in a Config folder under the application data Logs folder.
 * When that file is missing or holds no rules, the built-in defaults are written there and used,
 * so the file can be edited afterwards. Rules load once in the constructor and are tried in list
 * order, so their order sets their priority.
 */
namespace Budgeting
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// One rule: Contiene holds keywords separated by '|', and an empty Contiene matches any
    /// element of the Categoria.
    /// </summary>
    public sealed class MappingRule
    {
        public string Categoria { get; set; } = "";
        public string Contiene { get; set; } = "";
        public string Codigo { get; set; } = "";
        public string Descripcion { get; set; } = "";
    }

    public class CodeMapper
    {
        private readonly string _archivo;
        /// <summary>
        /// Loaded only once, so edits to the file take effect only in a new CodeMapper.
        /// </summary>
        private List<MappingRule> _reglas;

        // Constructor vacío — usa el directorio por defecto
        public CodeMapper()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Evvilin", "Logs", "Config");
            _archivo = Path.Combine(dir, "reglas.json");
            // _archivo must be assigned before this call, because CargarInterno reads and writes
            // that path.
            _reglas = CargarInterno(dir);
        }

        private List<MappingRule> CargarInterno(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                if (File.Exists(_archivo))
                {
                    string json = File.ReadAllText(_archivo);
                    List<MappingRule> cargadas =
                        Newtonsoft.Json.JsonConvert
                            .DeserializeObject<List<MappingRule>>(json);
                    // A file that deserializes to null or to an empty list is treated as missing
                    // and is overwritten with the defaults below.
                    if (cargadas != null && cargadas.Count > 0)
                        return cargadas;
                }
                List<MappingRule> reglas = ReglasPorDefecto();
                File.WriteAllText(_archivo,
                    Newtonsoft.Json.JsonConvert.SerializeObject(
                        reglas, Newtonsoft.Json.Formatting.Indented));
                return reglas;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("ServicioClasificacion: error al cargar: " + ex.Message);
                // On any failure the defaults are returned, and the file is left as it was.
                return ReglasPorDefecto();
            }
        }

        public string ResolveCode(MelmeBex.Models.Costos.ElementoRevit e, string codigo)
        {
            bool sinEquivalencia = false;
            // A sealed item takes precedence: when QuantityCodeMapper maps it to a code, that code
            // is returned and no rule is consulted.
            if (!string.IsNullOrWhiteSpace(e.PartidaSellada))
            {
                string dictaminada = QuantityCodeMapper.MapToCostCode(e.PartidaSellada);
                if (!string.IsNullOrEmpty(dictaminada))
                    return dictaminada;
                // An unmapped item is flagged only when IsResolvedByCategory is false; otherwise
                // the category rules below are left to resolve it.
                if (!QuantityCodeMapper.IsResolvedByCategory(e.PartidaSellada))
                {
                    sinEquivalencia = true;
                    System.Diagnostics.Trace.WriteLine("ServicioClasificacion: partida sin equivalencia: "
                        + QuantityCodeMapper.ExtractCode(e.PartidaSellada) + " ("
                        + QuantityCodeMapper.ResolveCategory(e.PartidaSellada) + ")");
                }
            }
            // Family type, family, material and name are joined into one normalized text, so a
            // keyword may match in any of them.
            string texto = NormalizeText(e.TipoFamilia + " " + e.Familia
                + " " + e.Material + " " + e.Nombre);
            foreach (MappingRule r in _reglas.Where(r => r.Categoria == e.CategoriaSimple))
            {
                // A rule without keywords matches at once, which is why the defaults put it last
                // in each category as a catch-all.
                if (string.IsNullOrWhiteSpace(r.Contiene))
                    return r.Codigo;
                string[] kws = r.Contiene.Split(
                    new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                // Both sides are normalized, so the keyword HORMIGON matches a material named
                // "Hormigón"; Contains is a plain substring test, so a keyword also matches inside
                // longer words.
                if (kws.Any(k => texto.Contains(NormalizeText(k))))
                    return r.Codigo;
            }
            // Reached only when no rule matched: an unmapped sealed item marks the element and
            // yields an empty code instead of the caller's fallback.
            if (sinEquivalencia)
            {
                e.SinEquivalencia = true;
                return string.Empty;
            }
            return codigo;
        }

        internal static string NormalizeText(string s)
        {
            // Null, empty or blank input gives an empty string.
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            // FormD splits each accented letter into a base letter plus a combining mark; the loop
            // drops the marks and FormC recomposes the rest, so " cielo rasó " becomes "CIELO
            // RASO".
            string n = s.Trim().ToUpperInvariant()
                .Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(n.Length);
            foreach (char c in n)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                    != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Default rules in priority order within each category; the keyword-free rule in a
        /// category catches every element that the rules above it did not match.
        /// </summary>
        private static List<MappingRule> ReglasPorDefecto()
            => new List<MappingRule>
        {
            new MappingRule { Categoria = "Pintura",
                Contiene = "ESMALTE", Codigo = "6.02.00", Descripcion = "ESMALTE" },
            new MappingRule { Categoria = "Pintura",
                Codigo = "6.02.00", Descripcion = "ESMALTE" },
            new MappingRule { Categoria = "Piso",
                Contiene = "CEMENTO LISO", Codigo = "2.08.02",
                Descripcion = "PISO LISO DE CEMENTO" },
            new MappingRule { Categoria = "Piso",
                Contiene = "CEMENTICO|CEMENTO|CONCRETO|HORMIGON|BETONCILLO", Codigo = "2.08.01",
                Descripcion = "PISO DE CEMENTICO" },
            new MappingRule { Categoria = "Piso",
                Codigo = "2.08.21", Descripcion = "CERAMICA" },
            new MappingRule { Categoria = "Cielo raso",
                Contiene = "DURLOCK|GYPSUM|YESO|STAMPADO|PLYCEM", Codigo = "3.03.03",
                Descripcion = "CIELO FALSO PROTEGIDO" },
            new MappingRule { Categoria = "Cielo raso",
                Contiene = "INTERIOR|PROTEGIDO", Codigo = "3.03.01",
                Descripcion = "CIELO INTERIOR PROTEGIDO" },
            new MappingRule { Categoria = "Cielo raso",
                Codigo = "3.03.03", Descripcion = "CIELO FALSO PROTEGIDO" },
            new MappingRule { Categoria = "Revestimientos",
                Codigo = "3.06.02", Descripcion = "AZULEJERIA" },
        };
    }
}
