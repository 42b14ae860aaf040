/*
 * Checks a budget, and separately its links to model elements, collecting blocking errors and
 * non-blocking warnings into a ValidationResult. Validate looks at the budget as a whole, then at
 * every item through ValidatePartida, and then adds aggregate counts of unpriced items and
 * estimated quantities. ValidateRevitElements compares each item's element ids with the supplied
 * element list. In both methods EsValido is set last and is true exactly when no errors were
 * added, so warnings alone never make a result invalid.
 */
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using MelmeBex.Localization;
using MelmeBex.Models.Costos;

namespace ContractDocuments
{
    /// <summary>Valida un presupuesto para detectar problemas antes de exportar.</summary>
    public class BudgetValidator
    {
        public ValidationResult Validate(Presupuesto presupuesto)
        {
            var resultado = new ValidationResult();
            // A null budget gives a single error and returns at once, because every later check
            // reads its members.
            if (presupuesto == null)
            {
                resultado.Errores.Add(Lang.Get(StringTable.CachedText3368()));
                return resultado;
            }

            if (string.IsNullOrWhiteSpace(presupuesto.Nombre))
                resultado.Advertencias.Add(Lang.Get(StringTable.CachedText3369()));

            // Having no titles is an error, whereas a missing name is only a warning.
            if (!presupuesto.Titulos.Any())
                resultado.Errores.Add(Lang.Get(StringTable.CachedText3370()));

            // The list is built once because the per-item checks and both aggregate counts each go
            // through it.
            var partidas = BudgetBuilder.EnumeratePartidas(presupuesto.Titulos).ToList();
            foreach (var partida in partidas) ValidatePartida(partida, resultado);

            // Only items with a positive quantity count; the message lists at most eight codes, so
            // 11 unpriced items show eight codes followed by an ellipsis.
            var sinPrecio = partidas.Where(p =>
                p.Metrado > 0 && p.PrecioUnitarioEfectivo <= 0).ToList();
            if (sinPrecio.Count > 0)
                resultado.Advertencias.Add(string.Format(Lang.Get(StringTable.CachedText3371()), sinPrecio.Count,
                    string.Join(", ", sinPrecio.Take(8).Select(p => p.Codigo)) + (sinPrecio.Count > 8 ? "…" : "")));

            // Estimated quantities are reported as a single count, and only for items whose
            // quantity is positive.
            int estimadas = partidas.Count(p => p.Metrado > 0 && p.MetradoEstimado);
            if (estimadas > 0)
                resultado.Advertencias.Add(string.Format(Lang.Get(StringTable.CachedText3372()), estimadas));

            if (presupuesto.CostoDirecto <= 0)
                resultado.Advertencias.Add(Lang.Get(StringTable.CachedText3373()));

            // This is set after all checks so that it reflects every error added above.
            resultado.EsValido = !resultado.Errores.Any();
            return resultado;
        }

        /// <summary>
        /// One item can add several messages: a missing code or a negative price or quantity is an
        /// error, while a missing description or unit is a warning.
        /// </summary>
        private static void ValidatePartida(Partida p, ValidationResult r)
        {
            if (string.IsNullOrWhiteSpace(p.Codigo))
                r.Errores.Add(string.Format(Lang.Get(StringTable.CachedText3374()), p.Descripcion));
            if (string.IsNullOrWhiteSpace(p.Descripcion))
                r.Advertencias.Add(string.Format(Lang.Get(StringTable.CachedText3375()), p.Codigo));
            if (p.PrecioUnitario < 0)
                r.Errores.Add(string.Format(Lang.Get(StringTable.CachedText3376()), p.Codigo));
            if (p.Metrado < 0)
                r.Errores.Add(string.Format(Lang.Get(StringTable.CachedText3377()), p.Codigo));
            if (string.IsNullOrWhiteSpace(p.Unidad))
                r.Advertencias.Add(string.Format(Lang.Get(StringTable.CachedText3378()), p.Codigo));
        }

        /// <summary>Verifica la calidad del mapeo Revit ↔ presupuesto.</summary>
        public ValidationResult ValidateRevitElements(Presupuesto presupuesto, List<ElementoRevit> elementos)
        {
            var resultado = new ValidationResult();
            // The ids go into a set so each item's lookup is constant time; duplicate element ids
            // collapse into one.
            var ids = new System.Collections.Generic.HashSet<int>(elementos.Select(e => e.ElementId));
            // Only items linked to at least one element are checked, and an item gets one warning
            // however many of its ids are missing from the list.
            foreach (var p in BudgetBuilder.EnumeratePartidas(presupuesto.Titulos).Where(p => p.RevitElementIds.Any()))
            {
                if (p.RevitElementIds.Any(id => !ids.Contains(id)))
                    resultado.Advertencias.Add(string.Format(Lang.Get(StringTable.CachedText3379()), p.Codigo));
            }
            // Elements not assigned to any item are reported as a single count rather than one by
            // one.
            int sinAsignar = elementos.Count(e => !e.AsignadoAPartida);
            if (sinAsignar > 0)
                resultado.Advertencias.Add(string.Format(Lang.Get(StringTable.CachedText3380()), sinAsignar));
            // This method never adds errors, so the result it returns is always valid.
            resultado.EsValido = !resultado.Errores.Any();
            return resultado;
        }
    }

    /// <summary>Resultado de una validación con errores y advertencias clasificadas.</summary>
    public class ValidationResult
    {
        public bool EsValido { get; set; }
        public List<string> Errores { get; set; } = new List<string>();
        public List<string> Advertencias { get; set; } = new List<string>();
        /// <summary>
        /// These are computed from the lists, so they stay current even if messages are added after
        /// EsValido was set.
        /// </summary>
        public bool TieneErrores => Errores.Any();
        public bool TieneAdvertencias => Advertencias.Any();
    }
}
