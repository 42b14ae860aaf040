/*
 * Builds cost-budget lines for one model element as a lazy sequence: a main line whose quantity
 * ObtenerCantidadPrincipal picks by category, then optional steel, formwork and finish lines. Each
 * extra section runs only when its own measure (steel weight, formwork area, finish area) is
 * positive. It maps the category to a budget code through chains of string comparisons, and skips
 * a line when the chosen code is empty. EsCategoriaConcreto is shared by the main line's detail
 * and the volume rule, so a category counts as concrete in both or in neither.
 */
using System.Collections.Generic;
using App.Resources;
using MelmeBex.Models.Costos;

namespace Budgeting
{
    public static class QuantityExtractor
    {
        /// <summary>
        /// Because this is an iterator, nothing here runs until the result is enumerated, so a null
        /// elemento fails on the first MoveNext, not at the call. Enumerating twice rebuilds every
        /// line. Lines always come in a fixed order: main, steel, formwork, then up to two
        /// finishes.
        /// </summary>
        public static IEnumerable<CostLine> Extract(ElementoRevit elemento)
        {
            // ── Partida principal ─────────────────────────────────────────────
            decimal cantidad = ObtenerCantidadPrincipal(elemento);

            // The main line needs both a non-blank code and a strictly positive quantity, so a
            // zero or negative quantity from ObtenerCantidadPrincipal drops it while the extra
            // sections still run.
            if (!string.IsNullOrWhiteSpace(elemento.PartidaCodigo) && cantidad > decimal.Zero)
            {
                // The concrete set is the six categories tested in EsCategoriaConcreto; only those
                // carry the element's concrete strength as the line's detail.
                bool esConcreto = EsCategoriaConcreto(elemento.CategoriaSimple);
                // This is the only line marked EsPrincipal, and the only one that takes its
                // description and unit from the element rather than from the code alone.
                yield return new CostLine(elemento.PartidaCodigo, cantidad, StringTable.CachedText8043())
                {
                    Detalle     = esConcreto ? elemento.ResistenciaConcreto : StringTable.DecodedString195(),
                    Descripcion = elemento.PartidaDescripcion,
                    Unidad      = elemento.PartidaUnidad,
                    EsPrincipal = true
                };
            }

            // ── Acero ─────────────────────────────────────────────────────────
            if (elemento.PesoAcero > decimal.Zero)
            {
                string categoria = elemento.CategoriaSimple;
                string codigoAcero;
                // The category-to-code chain is tested top to bottom and stops at the first match;
                // two categories share the third branch. Any other category falls through to the
                // default code.
                if (categoria == StringTable.GetString1249())
                    codigoAcero = StringTable.GetCachedString1067();
                else if (categoria == StringTable.GetString1250())
                    codigoAcero = StringTable.CachedText3258();
                else if (categoria == StringTable.DecodedString260() || categoria == StringTable.GetString1388())
                    codigoAcero = StringTable.CachedText3260();
                else if (categoria == StringTable.GetString1387())
                    codigoAcero = StringTable.CachedText3262();
                else if (categoria == StringTable.GetCachedString847())
                    codigoAcero = StringTable.GetString2575();
                else
                    codigoAcero = StringTable.DecodedString195();

                // A line is yielded only when the chosen code is non-empty, which lets a category
                // without a steel item skip this section even though steel weight is positive.
                if (codigoAcero.Length > 0)
                {
                    // The steel source is the first label only when FuenteAcero matches one
                    // specific value, and the second label in every other case.
                    string fuente = elemento.FuenteAcero == StringTable.GetString2769()
                        ? StringTable.GetStringSlot3027()
                        : StringTable.CachedText8043();
                    // Steel quantity is the element's steel weight, passed through unchanged.
                    yield return new CostLine(codigoAcero, elemento.PesoAcero, fuente);
                }
            }

            // ── Encofrado ─────────────────────────────────────────────────────
            if (elemento.AreaEncofrado > decimal.Zero)
            {
                string categoria = elemento.CategoriaSimple;
                string codigoEncofrado;
                // This chain mirrors the steel chain branch for branch, with formwork codes in
                // place of steel codes.
                if (categoria == StringTable.GetString1249())
                    codigoEncofrado = StringTable.CachedText3266();
                else if (categoria == StringTable.GetString1250())
                    codigoEncofrado = StringTable.CachedText3268();
                else if (categoria == StringTable.DecodedString260() || categoria == StringTable.GetString1388())
                    codigoEncofrado = StringTable.CachedText3270();
                else if (categoria == StringTable.GetString1387())
                    codigoEncofrado = StringTable.CachedText3272();
                else if (categoria == StringTable.GetCachedString847())
                    codigoEncofrado = StringTable.GetString2576();
                else
                    codigoEncofrado = StringTable.DecodedString195();

                if (codigoEncofrado.Length > 0)
                {
                    // The test here runs the other way from the steel one: a match on
                    // FuenteEncofrado gives the label that steel uses as its fallback, and any
                    // other value gives the other one.
                    string fuente = elemento.FuenteEncofrado == StringTable.GetString2382()
                        ? StringTable.CachedText8043()
                        : StringTable.GetStringSlot3027();
                    yield return new CostLine(codigoEncofrado, elemento.AreaEncofrado, fuente);
                }
            }

            // ── Acabados ──────────────────────────────────────────────────────
            if (elemento.AreaAcabado > decimal.Zero)
            {
                string categoria = elemento.CategoriaSimple;
                (string primero, string segundo) acabados;
                // Only this first branch looks at EsExterior; the other branches give the same
                // pair whether the element is interior or exterior.
                if (categoria == StringTable.GetStringSlot2787() || categoria == StringTable.GetString1387())
                    acabados = elemento.EsExterior
                        ? (StringTable.GetStringSlot2774(), StringTable.GetStringSlot2776())
                        : (StringTable.GetStringSlot2773(), StringTable.GetString2620());
                else if (categoria == StringTable.DecodedString260())
                    acabados = (StringTable.GetString2763(), StringTable.GetStringSlot2777());
                else if (categoria == StringTable.GetString2762())
                    acabados = (StringTable.DecodedString195(), StringTable.GetStringSlot2777());
                else
                    acabados = (StringTable.DecodedString195(), StringTable.DecodedString195());

                // A single source label covers both finish lines, chosen by AcabadoEstimado.
                string fuente = elemento.AcabadoEstimado
                    ? StringTable.GetStringSlot3027()
                    : StringTable.CachedText8043();

                // Both finish lines reuse the full finish area. For example, with an area of 20,
                // one category yields two lines of 20 each, under different codes.
                if (acabados.primero.Length > 0)
                    yield return new CostLine(acabados.primero, elemento.AreaAcabado, fuente);

                if (acabados.segundo.Length > 0)
                    yield return new CostLine(acabados.segundo, elemento.AreaAcabado, fuente);
            }
        }

        // ── Helpers privados ──────────────────────────────────────────────────

        private static bool EsCategoriaConcreto(string categoria) =>
            categoria == StringTable.GetString1249() ||
            categoria == StringTable.GetString1250() ||
            categoria == StringTable.DecodedString260() ||
            categoria == StringTable.GetString1387() ||
            categoria == StringTable.GetCachedString847() ||
            categoria == StringTable.GetString1388();

        /// <summary>
        /// The quantity rules are checked in order. Concrete comes first and returns volume. Next
        /// come area categories, then one category whose result depends on the item's unit, then
        /// length and count. The first match wins, so a category that sits in two lists uses the
        /// earlier rule.
        /// </summary>
        private static decimal ObtenerCantidadPrincipal(ElementoRevit elemento)
        {
            string categoria = elemento.CategoriaSimple;

            // Volumen
            if (EsCategoriaConcreto(categoria))
                return elemento.Volumen;

            // Área
            if (categoria == StringTable.GetStringSlot2787() ||
                categoria == StringTable.GetString1246() ||
                categoria == StringTable.GetString2761() ||
                categoria == StringTable.GetString2762() ||
                categoria == StringTable.GetString1299() ||
                categoria == StringTable.GetString1270())
                return elemento.Area;

            // Cantidad o área según la unidad de la partida
            if (categoria == StringTable.GetStringSlot3016())
                return elemento.PartidaUnidad == StringTable.GetCachedString1102()
                    ? (decimal)elemento.Cantidad
                    : elemento.Area;

            // Longitud
            if (categoria == StringTable.GetStringSlot2790() ||
                categoria == StringTable.GetStringSlot2792() ||
                categoria == StringTable.GetStringSlot2794() ||
                categoria == StringTable.GetStringSlot2798() ||
                categoria == StringTable.GetStringSlot2799() ||
                categoria == StringTable.GetStringSlot2802())
                return elemento.Longitud;

            // Cantidad
            if (categoria == StringTable.GetStringSlot3009() ||
                categoria == StringTable.GetString6688() ||
                categoria == StringTable.GetStringSlot2800() ||
                categoria == StringTable.GetStringSlot2801() ||
                categoria == StringTable.GetStringSlot2803() ||
                categoria == StringTable.GetStringSlot2804() ||
                categoria == StringTable.GetStringSlot2789() ||
                categoria == StringTable.GetStringSlot2791() ||
                categoria == StringTable.GetStringSlot2793() ||
                categoria == StringTable.GetStringSlot2795() ||
                categoria == StringTable.GetStringSlot2796() ||
                categoria == StringTable.GetStringSlot2797())
                return (decimal)elemento.Cantidad;

            // An unlisted category takes volume when it is positive, and area otherwise. For
            // example, volume 0 and area 12.5 give 12.5, while volume 3 and area 12.5 give 3.
            return elemento.Volumen > decimal.Zero ? elemento.Volumen : elemento.Area;
        }
    }
}
