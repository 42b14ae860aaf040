/*
 * Checks a filter specification against a model element. The string is parsed once into conditions
 * by CondicionFiltro.Interpretar and cached, and an element passes only if every condition holds.
 * For each condition the parameter is looked up first through a fixed table of built-in
 * parameters, then by visible name on the instance, then on its type, and its value is turned into
 * trimmed text, with OrigenEvvilin.ValorVirtual as the fallback when nothing usable is found.
 * Structural Yes/No and Structural Usage Bracing are compared as integer codes, and
 * fire-protection conditions are handed to the pipe take-off service.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Filtrado de elementos por la especificación de filtros de la plantilla:
    /// condiciones separadas por punto y coma, operadores
    /// <c>Igual a / Comienza con / No es / Sin valor</c> y, para cada parámetro,
    /// primero su equivalente nativo y a continuación el
    /// nombre visible (compartidos y globales). La interpretación se cachea —
    /// la cadena casi nunca cambia entre metrados.
    /// </summary>
    public static class FiltroCuantificacion
    {
        // Cache de interpretación: la cadena de filtros casi nunca
        // cambia entre metrados y se consulta por elemento.
        private static readonly ConcurrentDictionary<string, IReadOnlyList<CondicionFiltro>> Cache =
            new ConcurrentDictionary<string, IReadOnlyList<CondicionFiltro>>(StringComparer.Ordinal);

        /// <summary>
        /// Equivalencias nativas: nombre visible → BuiltInParameter (se prueban en orden).
        /// </summary>
        private static readonly Dictionary<string, BuiltInParameter[]> Nativos =
            new Dictionary<string, BuiltInParameter[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "Structural", new[] {
                    BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT,
                    BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL }
                },
                { "Structural Usage", new[] { BuiltInParameter.INSTANCE_STRUCTURAL_USAGE_PARAM } },
                { "Mark",             new[] { BuiltInParameter.ALL_MODEL_MARK } },
                { "Comments",         new[] { BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS } },
                { "System Classification", new[] { BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM } },
            };

        /// <summary>Condiciones del filtro ya interpretadas (cacheadas).</summary>
        public static IReadOnlyList<CondicionFiltro> Condiciones(string? filtro)
        {
            // A null, empty or whitespace-only specification yields no conditions, so Cumple then
            // returns true for every element.
            if (string.IsNullOrWhiteSpace(filtro)) return Array.Empty<CondicionFiltro>();
            // The key is the exact string compared ordinally, so specifications that differ only
            // in case or spacing are parsed and cached separately; entries are never removed.
            return Cache.GetOrAdd(filtro, CondicionFiltro.Interpretar);
        }

        /// <summary>Equivalencias nativas del parámetro (nunca IDs fijos entre versiones de Revit).</summary>
        public static BuiltInParameter[] ParametrosNativos(CondicionFiltro c)
            => Nativos.TryGetValue(c.Parametro, out var nativos) ? nativos : Array.Empty<BuiltInParameter>();

        /// <summary>Indica si la condición compara por código entero (Structural Yes/No).</summary>
        public static bool EsEstructural(CondicionFiltro c)
            => string.Equals(c.Parametro, "Structural"
                   , StringComparison.OrdinalIgnoreCase) && ValorEntero(c) != null;

        /// <summary>Valor entero de una condición de Structural (Yes=1, No=0) / Structural Usage (Bracing=7).</summary>
        public static int? ValorEntero(CondicionFiltro c)
        {
            // Only these exact values, compared ignoring case, map to codes. For example,
            // Structural = "yes" gives 1, while Structural = "Maybe" gives null and falls back to
            // the text comparison in Cumple.
            if (string.Equals(c.Parametro, "Structural", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(c.Valor, "Yes", StringComparison.OrdinalIgnoreCase)) return 1;
                if (string.Equals(c.Valor, "No", StringComparison.OrdinalIgnoreCase)) return 0;
            }
            if (string.Equals(c.Parametro, "Structural Usage", StringComparison.OrdinalIgnoreCase)
                && string.Equals(c.Valor, "Bracing", StringComparison.OrdinalIgnoreCase)) return 7;
            return null;
        }

        /// <summary>Comprueba una especificación de filtro completa (todas las condiciones, AND).</summary>
        public static bool Cumple(Element elem, string? filtro)
        {
            // Conditions are ANDed and evaluation stops at the first failing one, so their order
            // in the specification changes only the cost, never the result.
            foreach (var c in Condiciones(filtro))
                if (!Cumple(elem, c)) return false;
            return true;
        }

        /// <summary>
        /// Comprueba una condición. Primero intenta el parámetro nativo equivalente y,
        /// a continuación, el nombre visible (compartidos / globales). Última opción:
        /// el valor virtual del origen Evvilin.
        /// </summary>
        public static bool Cumple(Element elem, CondicionFiltro c)
        {
            // Condición de sistema contra incendios.
            if (c.EsSistemaContraIncendio)
            {
                // Fire-protection conditions ignore the operator and the value; only Niega decides
                // whether matching or non-matching elements pass.
                var esCincendios = EsContraIncendio(elem);
                return c.Niega ? !esCincendios : esCincendios;
            }

            // p may come from a built-in parameter, the instance or its type (see Resolver); null
            // means no parameter was found by any route.
            var p = Resolver(elem, c);
            // Texto del valor según su tipo real.
            var texto = p != null && p.HasValue
                ? Texto(elem.Document, p).Trim() : string.Empty;
            // A string parameter that holds only whitespace counts as missing, while an integer 0
            // or any id counts as present because HasValue is true.
            bool existe = p != null && p.HasValue && (p.StorageType != StorageType.String || texto.Length > 0);
            if (!existe)
            {
                // Valor virtual Evvilin del parámetro.
                var virt = OrigenEvvilin.ValorVirtual(elem, c.Parametro);
                // The virtual value is tried only when the real parameter is missing or blank, so
                // a real value always takes precedence.
                if (!string.IsNullOrEmpty(virt))
                {
                    texto = virt;
                    existe = true;
                }
            }

            // For the integer-coded cases the raw integer of the parameter is compared, not its
            // text, and the virtual fallback is ignored. For example, Structural = Yes passes only
            // when the resolved parameter is an integer equal to 1. The presence operators skip
            // this branch and use existe.
            var iguales = ValorEntero(c);
            if (iguales != null
                && c.Operador != OperadorFiltro.TieneValor
                && c.Operador != OperadorFiltro.SinValor)
            {
                bool ok = p != null && p.HasValue && p.StorageType == StorageType.Integer
                    && p.AsInteger() == iguales.Value;
                return c.Niega ? !ok : ok;
            }

            bool cumple;
            switch (c.Operador)
            {
                case OperadorFiltro.EmpiezaCon:
                case OperadorFiltro.NoEmpiezaCon:
                    // Both operators run the same case-insensitive prefix test, and any inversion
                    // comes only from c.Niega; for example, "Bracing-01" starts with "brac".
                    cumple = existe && texto.StartsWith(c.Valor, StringComparison.OrdinalIgnoreCase);
                    break;
                case OperadorFiltro.TieneValor:
                case OperadorFiltro.SinValor:
                    // TieneValor and SinValor both test presence only, so they differ only through
                    // c.Niega.
                    cumple = existe;
                    break;
                default:
                    // Any other operator compares the whole value, ignoring case; a missing value
                    // never matches, not even an empty Valor.
                    cumple = existe && string.Equals(texto, c.Valor, StringComparison.OrdinalIgnoreCase);
                    break;
            }
            return c.Niega ? !cumple : cumple;
        }

        /// <summary>
        /// ¿El elemento pertenece a un sistema de protección contra incendios?
        /// Delega en <c>MetradoTuberiasService.EsContraIncendios</c>.
        /// </summary>
        public static bool EsContraIncendio(Element elem)
            => Services.Cuantificacion.MetradoTuberiasService.EsContraIncendios(elem.Document, elem);

        /// <summary>
        /// Prefijo común de las clasificaciones de sistema de las tuberías y tuberías flexibles
        /// contra incendios presentes en el proyecto. Comparación sin distinción de mayúsculas;
        /// null si no hay o si el prefijo común tiene menos de 4 caracteres.
        /// </summary>
        public static string? TextoClasificacionContraIncendio(Document doc)
        {
            var valores = new List<string>();
            foreach (var bic in new[] { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves })
            foreach (var elem in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType())
            {
                // Only elements accepted by the fire-protection check contribute, and each
                // classification is collected once, ignoring case.
                if (!EsContraIncendio(elem)) continue;
                var sc = elem.get_Parameter(
                    BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM)?.AsString() ?? string.Empty;
                sc = sc.Trim();
                if (sc.Length > 0 && !valores.Contains(sc, StringComparer.OrdinalIgnoreCase)) valores.Add(sc);
            }
            if (valores.Count == 0) return null;
            // A single distinct classification is returned as is, without the 4-character minimum.
            if (valores.Count == 1) return valores[0];
            var pre = valores[0];
            foreach (var v in valores.GetRange(1, valores.Count - 1))
            {
                int i = 0;
                // Each further value shortens the prefix to the characters it shares with that
                // value, ignoring case. For example, "Fire Protection Wet" and "Fire Protection
                // Dry" leave "Fire Protection ", which trims to "Fire Protection". "Sprinkler" and
                // "Standpipe" leave "S", and the method returns null.
                while (i < pre.Length && i < v.Length
                       && char.ToUpperInvariant(pre[i]) == char.ToUpperInvariant(v[i])) i++;
                pre = pre.Substring(0, i);
            }
            pre = pre.Trim();
            return pre.Length >= 4 ? pre : null; // sin prefijo fiable, no filtra (fail-safe)
        }

        /// <summary>Resuelve el parámetro de una condición: nativo ⇒ instancia ⇒ tipo.</summary>
        private static Parameter? Resolver(Element elem, CondicionFiltro c)
        {
            try
            {
                // 1) Parámetro nativo equivalente.
                foreach (var bip in ParametrosNativos(c))
                {
                    var p = elem.get_Parameter(bip);
                    // The first built-in parameter the element actually has is used, so one
                    // visible name can cover several categories.
                    if (p != null) return p;
                }
                // 2) Instancia por nombre visible.
                var pi = elem.LookupParameter(c.Parametro);
                if (pi != null) return pi;
                // 3) Tipo por nombre visible.
                var typeId = elem.GetTypeId();
                // Type parameters are consulted only when the instance has no parameter by that
                // name; an element without a type yields null.
                if (typeId != null && typeId != ElementId.InvalidElementId)
                    return elem.Document.GetElement(typeId)?.LookupParameter(c.Parametro);
            }
            catch (Exception e)
            {
                Diagnostics2.ErrorLogger.LogException("Cuantificacion", "FiltroCuantificacion.Resolver", e);
            }
            return null;
        }

        /// <summary>Texto del valor del parámetro según su tipo de almacenamiento.</summary>
        private static string Texto(Document doc, Parameter p)
        {
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        return p.AsString() ?? string.Empty;
                    case StorageType.Integer:
                        // Entero en cultura invariante.
                        return p.AsInteger().ToString(CultureInfo.InvariantCulture);
                    case StorageType.ElementId:
                    {
                        var id = p.AsElementId();
                        // Ids are compared by the name of the referenced element. An invalid or
                        // unresolved id gives empty text, but since it is not a string parameter
                        // it still counts as present.
                        return id != null && id != ElementId.InvalidElementId
                            ? doc.GetElement(id)?.Name ?? string.Empty : string.Empty;
                    }
                    default:
                        // Doubles and other types use the formatted display string, so comparisons
                        // see the units and rounding shown in the model.
                        return p.AsValueString() ?? string.Empty;
                }
            }
            catch (Exception e)
            {
                Diagnostics2.ErrorLogger.LogException("Cuantificacion", "FiltroCuantificacion.Texto", e);
                return string.Empty;
            }
        }
    }
}
