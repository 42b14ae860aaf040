/*
 * Builds cross-filtered summary chips over a list of entities. Each Faceta groups entities by its
 * Clave function, and at most one key per group can be active. Pasa checks an entity against Extra
 * and every active key. Chips first makes a total chip from the fully filtered set, then makes
 * each group's chips counting every filter except that group's own. Alternar and Limpiar change
 * Activa on the shared Faceta objects, so the caller has to call Chips again to refresh the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Models.Metrados;

namespace MelmeBex.UI.Views.Metrados
{
    /// <summary>
    /// Filtros cruzados del panel de resumen: cada grupo (Nivel, Material,
    /// Disciplina, Fuente…) reparte todas las entidades en fichas y el
    /// usuario puede elegir UNA por grupo. Activar fichas de varios grupos
    /// describe un conjunto menor y consistente: "nivel 1 + hormigón" mide
    /// exactamente lo que muestran esas dos fichas.
    /// </summary>
    public sealed class Facetas<T>
    {
        /// <summary>
        /// Predicado adicional que toda entidad debe cumplir, además de las
        /// facetas activas.
        /// </summary>
        public Func<T, bool> Extra { get; set; } = null;

        public List<Faceta<T>> Lista { get; } = new();
        /// <summary>
        /// The default measure is the element count, so without a custom Medida each chip shows the
        /// same number twice: in Valor with two decimals and in Detalle.
        /// </summary>
        public Func<IEnumerable<T>, double> Medida { get; set; } = e => e.Count();
        public Func<double, string> Formato { get; set; } = v => v.ToString("N2");
        /// <summary>Detalle de cada ficha a partir del número de elementos.</summary>
        public Func<int, string> Detalle { get; set; } = n => n.ToString();
        /// <summary>
        /// When these are set, they receive each chip's item list and replace the Formato(Medida)
        /// and Detalle defaults on every chip, including the total.
        /// </summary>
        public Func<List<T>, string> DetalleDe { get; set; }
        public Func<List<T>, string> ValorDe { get; set; }
        public string TituloTotal { get; set; }
        /// <summary>
        /// Tooltip de la ficha del total. Puede ir vacío y no cambia el valor
        /// ni el orden del chip.
        /// </summary>
        public string TooltipTotal { get; set; }
        public bool HayFiltros { get => Lista.Any(f => f.Activa != null); }
        public Facetas<T> Agregar(Faceta<T> faceta) { Lista.Add(faceta); return this; }

        /// <param name="excepto">grupo cuya condición se evalúa aparte (chips de ese grupo)</param>
        public bool Pasa(T e, Faceta<T> excepto = null)
        {
            if (Extra != null && !Extra(e)) return false;
            // Keys are compared ordinally and case-sensitively. An entity whose Clave is null
            // never equals a non-null Activa, so it is excluded whenever that facet is active.
            foreach (var f in Lista)
                if (f != excepto && f.Activa != null
                    && !string.Equals(f.Clave(e), f.Activa, StringComparison.Ordinal))
                    return false;
            return true;
        }

        public List<T> Filtrar(IEnumerable<T> todos) => todos.Where(e => Pasa(e)).ToList();

        /// <summary>
        /// Fichas del panel. Cada grupo se evalúa con TODOS los demás filtros
        /// salvo el suyo (faceting estándar): sus cifras responden "filtrados
        /// por lo que ya elegí", no "por lo que estoy eligiendo ahora en este
        /// mismo grupo". Sin esto, activar una ficha haría que el panel solo
        /// mostrara esa, y no se podría cambiar de elección sin deshacerla.
        /// </summary>
        public List<ChipResumen> Chips(IReadOnlyList<T> todos)
        {
            var chips = new List<ChipResumen>();
            var filtrados = Filtrar(todos);
            chips.Add(new ChipResumen
            {
                Titulo = TituloTotal,
                Valor = ValorDe?.Invoke(filtrados) ?? Formato(Medida(filtrados)),
                Detalle = DetalleDe?.Invoke(filtrados) ?? Detalle(filtrados.Count),
                Tooltip = TooltipTotal,
                AcentoClave = Paleta[0],
                EsTotal = true
            });

            foreach (var faceta in Lista)
            {
                // These keys come from every entity, unfiltered and sorted ordinally, and serve
                // only to fix each key's colour index. A key therefore keeps its colour whatever
                // other filters hide.
                var claves = todos.Select(faceta.Clave)
                    .Where(k => !string.IsNullOrEmpty(k))
                    .Select(k => k).Distinct().OrderBy(k => k, StringComparer.Ordinal).ToList();

                // Null and empty keys are dropped, so entities without a value for this group get
                // no chip in it.
                var grupos = todos.Where(e => Pasa(e, faceta))
                    .GroupBy(e => faceta.Clave(e) ?? "")
                    .Where(g => g.Key.Length > 0)
                    .Select(g => (Clave: g.Key, Items: g.ToList(), Medida: Medida(g)))
                    .ToList();

                // If the other filters leave the active key with no entities, an empty
                // zero-measure group is added. This keeps the active chip visible so it can still
                // be clicked off.
                if (faceta.Activa != null && grupos.All(g => g.Clave != faceta.Activa))
                    grupos.Add((faceta.Activa, new List<T>(), 0));

                // When the facet has an Orden function it sorts by that, with natural key order as
                // the tie-break. Otherwise it sorts naturally if Alfabetico is set, or else by
                // descending measure, so measures 12, 30, 5 come out as 30, 12, 5.
                var ordenados = faceta.Orden != null
                    ? grupos.OrderBy(g => faceta.Orden(g.Clave)).ThenBy(g => g.Clave, ComparadorNatural.Instancia)
                    : faceta.Alfabetico
                    ? grupos.OrderBy(g => g.Clave, ComparadorNatural.Instancia)
                    : grupos.OrderByDescending(g => g.Medida).ThenBy(g => g.Clave, ComparadorNatural.Instancia);

                bool primero = true;
                int emitidos = 0;
                foreach (var g in ordenados)
                {
                    // After Maximo entries, only the active key is still emitted. emitidos also
                    // counts skipped entries, so an active key beyond the limit is appended after
                    // the first Maximo chips.
                    if (emitidos++ >= faceta.Maximo && g.Clave != faceta.Activa) continue;
                    // A key that no entity has gives -1 and is clamped to 0. Colours cycle through
                    // palette entries 1 to 7 and never reuse the total's entry 0; for example,
                    // index 8 gives 1 + 8 % 7 = 2.
                    int i = Math.Max(0, claves.IndexOf(g.Clave));
                    chips.Add(new ChipResumen
                    {
                        Grupo = faceta.Grupo,
                        Clave = g.Clave,
                        Titulo = faceta.Etiqueta?.Invoke(g.Clave) ?? g.Clave,
                        Valor = ValorDe?.Invoke(g.Items) ?? Formato(g.Medida),
                        Detalle = DetalleDe?.Invoke(g.Items) ?? Detalle(g.Items.Count),
                        AcentoClave = Paleta[1 + i % (Paleta.Length - 1)],
                        Activo = faceta.Activa == g.Clave,
                        InicioGrupo = primero,
                        GrupoTitulo = faceta.Titulo
                    });
                    primero = false;
                }
            }
            return chips;
        }

        public void Alternar(ChipResumen chip)
        {
            if (chip.EsTotal) { Limpiar(); return; }
            var f = Lista.FirstOrDefault(x => x.Grupo == chip.Grupo);
            // Clicking the active chip clears its group, while another chip in the same group
            // replaces the selection, which keeps at most one choice per group.
            if (f != null) f.Activa = f.Activa == chip.Clave ? null : chip.Clave;
        }

        public void Limpiar() { foreach (var f in Lista) f.Activa = null; }

        private static readonly string[] Paleta = { "AccentBlue", "AccentGreen", "AccentOrange",
            "AccentPurple", "AccentTeal", "AccentPink", "MacOSRed", "MacOSBlue" };
    }
}
