/*
 * Checks both axis sets of a grid before it is built and returns every problem as a ProblemaEje
 * tagged with the failure kind, the axis set (true for vertical) and the row index. An empty list
 * means the grid passes. Labels go first, vertical then horizontal, and share one set of seen
 * labels, so a label reused in the horizontal set is reported as repeated there. Spacings are
 * checked afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Helpers.NivelesRejillas
{
    /// <summary>
    /// Revisión pura de los ejes de un sistema de rejillas ANTES de crearlo:
    /// etiquetas vacías, no válidas, repetidas o que ya existen en la vista,
    /// y espaciados en cero. En memoria, sin Revit, así cada regla se prueba por
    /// separado.
    /// </summary>
    public static class TablaRejillas
    {
        /// <summary>Espaciado mínimo tolerado entre ejes, en metros.</summary>
        public const double EspaciadoMinimoM = 0.001;

        public static List<ProblemaEje> Revisar(
            IReadOnlyList<string> etiquetasV,
            IReadOnlyList<double?> espaciadosV,
            IReadOnlyList<string> etiquetasH,
            IReadOnlyList<double?> espaciadosH,
            IEnumerable<string> ocupadasPorOtros)
        {
            var problemas = new List<ProblemaEje>();

            // Labels held by other elements are compared ignoring case and surrounding spaces;
            // null entries are dropped instead of failing.
            var ajenas = new HashSet<string>(
                ocupadasPorOtros.Where(o => o != null).Select(o => o.Trim()),
                StringComparer.OrdinalIgnoreCase);
            var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void EvaluarEtiquetas(IReadOnlyList<string> etiquetas, bool enV)
            {
                for (int i = 0; i < etiquetas.Count; i++)
                {
                    // A null label is treated as empty. Each row reports only its first failure
                    // because of the continue statements.
                    string t = (etiquetas[i] ?? "").Trim();
                    if (t.Length == 0) { problemas.Add(new ProblemaEje(FalloEje.EtiquetaVacia, enV, i)); continue; }
                    if (!NombreRevit.EsValido(t)) { problemas.Add(new ProblemaEje(FalloEje.EtiquetaInvalida, enV, i)); continue; }
                    if (ajenas.Contains(t)) { problemas.Add(new ProblemaEje(FalloEje.EtiquetaOcupada, enV, i)); continue; }
                    // Add returns false for a label already seen. Empty, invalid or occupied
                    // labels never enter the set, so they cannot cause a later repeat report.
                    if (!vistas.Add(t)) problemas.Add(new ProblemaEje(FalloEje.EtiquetaRepetida, enV, i));
                }
            }

            void EvaluarEspaciados(IReadOnlyList<double?> espaciados, int filas, bool enV)
            {
                // Only the gaps between consecutive axes are checked. For example, 4 labels check
                // indexes 0 to 2. Extra entries are ignored, and a short list is not reported.
                for (int i = 0; i < filas - 1 && i < espaciados.Count; i++)
                {
                    var v = espaciados[i];
                    // A missing value fails, and so does anything under 0.001 m, such as 0.0005.
                    if (!v.HasValue || v.Value < EspaciadoMinimoM)
                        problemas.Add(new ProblemaEje(FalloEje.EspaciadoInvalido, enV, i));
                }
            }

            EvaluarEtiquetas(etiquetasV, true);
            EvaluarEtiquetas(etiquetasH, false);
            EvaluarEspaciados(espaciadosV, etiquetasV.Count, true);
            EvaluarEspaciados(espaciadosH, etiquetasH.Count, false);
            return problemas;
        }
    }
}
