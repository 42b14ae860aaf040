/*
 * Compares the Revit elements with the bars and area names read from the analysis program, using
 * the saved mapping to pair them, and sorts every mismatch into one of the four lists of
 * CsiDiferencias. Each Revit element is first checked for a label, then for whether that label
 * still exists in the program. Only bars go on to a geometry and section comparison. A second pass
 * over the program's bars collects those that the mapping does not know.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Helpers.RevitETABS;
using MelmeBex.Models.RevitETABS;

namespace MelmeBex.Services.RevitETABS
{
    /// <summary>
    /// Lo que ha cambiado entre Revit y lo que hay ahora en el programa CSI, cruzando el mapeo
    /// guardado. De las areas sólo se comprueba que sigan existiendo.
    /// </summary>
    public sealed class CsiDiferencias
    {
        /// <summary>Barras vinculadas cuya geometria o seccion difiere entre Revit y el programa.</summary>
        public List<(ElementTransferData Revit, CsiBarra Csi)> Distintos { get; } =
            new List<(ElementTransferData, CsiBarra)>();

        /// <summary>Lo vinculado que ya no esta en el programa, bien porque se borro en el CSI o porque se exporto de nuevo con otros nombres.</summary>
        public List<ElementMappingEntry> BorradosEnCsi { get; } = new List<ElementMappingEntry>();

        /// <summary>Barras del programa sin colocar en Revit todavia.</summary>
        public List<CsiBarra> NuevosEnCsi { get; } = new List<CsiBarra>();

        /// <summary>
        /// Counts every kind of difference, including unlinked Revit elements, so zero means
        /// nothing was found to report.
        /// </summary>
        public int Total => Distintos.Count + BorradosEnCsi.Count + NuevosEnCsi.Count + SinVincular.Count;

        /// <summary>Elementos de Revit sin etiqueta en el programa.</summary>
        public List<ElementTransferData> SinVincular { get; } = new List<ElementTransferData>();
    }

    public static class CsiRevision
    {
        public static CsiDiferencias Calcular(
            IReadOnlyList<ElementTransferData> revit,
            IReadOnlyList<CsiBarra> barras,
            ISet<string> areas,
            ElementMappingService mapping)
        {
            var d = new CsiDiferencias();
            // Bar names match ignoring case. ToDictionary throws if two bars share a name under
            // that comparison.
            var barrasPorNombre = barras.ToDictionary(b => b.Nombre, StringComparer.OrdinalIgnoreCase);
            var idsRevit = new HashSet<long>();

            foreach (var r in revit)
            {
                long id = r.Mapping.RevitElementId;
                idsRevit.Add(id);

                var entrada = mapping.GetMapping(id);
                // A missing entry and an entry with an empty label both count as unlinked.
                if (entrada == null || string.IsNullOrEmpty(entrada.ETABSLabel))
                {
                    d.SinVincular.Add(r);
                    continue;
                }

                // Areas are looked up only in the given name set, with whatever comparer the
                // caller built it with. Bars go through the case-insensitive dictionary.
                bool estaElemento = entrada.EsArea
                    ? areas.Contains(entrada.ETABSLabel)
                    : barrasPorNombre.TryGetValue(entrada.ETABSLabel, out var b);

                if (!estaElemento)
                {
                    d.BorradosEnCsi.Add(entrada);
                    continue;
                }

                if (entrada.EsArea) continue; // Las areas CSI no traen geometria que comparar

                var csi = barrasPorNombre[entrada.ETABSLabel];
                var g = r.Geometry;
                // Compares Revit's geometry endpoints with the program's coordinates at a
                // tolerance of 0.01.
                bool mismaGeo = CsiGeometria.MismaBarra(
                    g.StartPoint, g.EndPoint,
                    new[] { csi.X1, csi.Y1, csi.Z1 }, new[] { csi.X2, csi.Y2, csi.Z2 },
                    0.01);
                // A null section on the Revit side matches only a null section from the program,
                // not an empty one.
                bool mismaSeccion = string.Equals(
                    r.SectionMapping?.ETABSSectionName, csi.Seccion, StringComparison.OrdinalIgnoreCase);

                // A geometry mismatch, a section mismatch or both add the pair to Distintos
                // exactly once.
                if (!mismaGeo || !mismaSeccion)
                    d.Distintos.Add((r, csi));
            }

            // Any bar whose name has no Revit id in the mapping counts as new, whether or not a
            // Revit element was compared above.
            foreach (var b in barras)
                if (!mapping.GetRevitElementId(b.Nombre).HasValue)
                    d.NuevosEnCsi.Add(b);

            return d;
        }
    }
}
