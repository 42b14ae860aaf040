/*
 * Gathers the formwork pieces already in the document inside a zone and groups them by host key,
 * each with its bounding box. It then answers which existing pieces of that host overlap a new
 * panel's box. Recolectar takes generic models, walls and floors whose box touches the zone
 * widened by a margin, keeps those with a non-empty TELVIVIO_ENCOFRADO value, and resolves each host
 * key through one shared EncofraClaves. Coincidencias compares a box only against the pieces of
 * the same host. Olvidar drops an id from every group and keeps Total in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Diagnostics2;

namespace MelmeBex.Helpers.EncofraModelado
{
    /// <summary>
    /// Encofrados ya modelados en el documento, agrupados por su anfitrión con la caja de cada uno.
    /// </summary>
    internal sealed class EncofraExistentes
    {
        /// <summary>
        /// The zone grows by one foot on every side, so a zone 10 ft long is searched over 12 ft.
        /// </summary>
        private const double MARGEN = 1.0;          // pies: caja de la zona ligeramente inflada
        /// <summary>
        /// The overlap must cover at least half the volume of the smaller of the two boxes.
        /// </summary>
        private const double SOLAPE_MINIMO = 0.5;   // fracción del volumen menor

        private static readonly BuiltInCategory[] DONDE_VIVE =
        {
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
        };

        /// <summary>
        /// Maps host key to pieces. The comparison is ordinal, so keys that differ only in case
        /// stay separate.
        /// </summary>
        private readonly Dictionary<string, List<Pieza>> _porAnfitrion = new Dictionary<string, List<Pieza>>(StringComparer.Ordinal);

        /// <summary>
        /// Counts the pieces added by Recolectar and is reduced by Olvidar.
        /// </summary>
        public int Total { get; private set; }

        /// <summary>
        /// Rebuilt from the current groups on each enumeration, so it reflects earlier Olvidar
        /// calls.
        /// </summary>
        public IEnumerable<ElementId> Ids
        {
            get { return _porAnfitrion.Values.SelectMany(l => l.Select(p => p.Id)); }
        }

        /// <summary>Agrupa los encofrados de la zona por su anfitrión.</summary>
        public static EncofraExistentes Recolectar(Document doc, BoundingBoxXYZ zona)
        {
            EncofraExistentes resultado = new EncofraExistentes();
            // A null document or zone gives an empty result with Total 0 instead of an error.
            if (doc == null || zona == null) return resultado;

            List<Element> candidatos;
            try
            {
                Outline outline = new Outline(
                    new XYZ(zona.Min.X - MARGEN, zona.Min.Y - MARGEN, zona.Min.Z - MARGEN),
                    new XYZ(zona.Max.X + MARGEN, zona.Max.Y + MARGEN, zona.Max.Z + MARGEN));
                // The bounding-box filter is broad: only the element's box has to touch the
                // widened zone.
                candidatos = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .WherePasses(new ElementMulticategoryFilter(DONDE_VIVE))
                    .WherePasses(new BoundingBoxIntersectsFilter(outline))
                    .ToList();
            }
            catch (Exception ex)
            {
                // If the collector fails, the result is returned empty and nothing is grouped.
                ErrorLogger.LogException("EncofraModelado", "EncofraExistentes.Recolectar", ex);
                return resultado;
            }

            // One EncofraClaves serves the whole pass, so link instances are grouped once and
            // reused for every candidate.
            EncofraClaves claves = new EncofraClaves(doc);
            foreach (Element elemento in candidatos)
            {
                try
                {
                    // Elements without a TELVIVIO_ENCOFRADO value are not treated as formwork.
                    if (string.IsNullOrWhiteSpace(Leer(elemento, "TELVIVIO_ENCOFRADO"))) continue;

                    string anfitrion = claves.DePanel(elemento);
                    // Pieces without a host key could never be matched by Coincidencias, so they
                    // are left out.
                    if (string.IsNullOrWhiteSpace(anfitrion)) continue;

                    BoundingBoxXYZ caja = elemento.get_BoundingBox(null);
                    if (caja == null) continue;

                    if (!resultado._porAnfitrion.TryGetValue(anfitrion, out List<Pieza> lista))
                    {
                        lista = new List<Pieza>();
                        resultado._porAnfitrion[anfitrion] = lista;
                    }
                    // The box is stored as it reads now. Later edits to the element do not change
                    // it.
                    lista.Add(new Pieza(elemento.Id, caja));
                    resultado.Total++;
                }
                catch (Exception ex)
                {
                    // A failure on one element skips only that element.
                    ErrorLogger.LogException("EncofraModelado", "EncofraExistentes.Recolectar", ex);
                }
            }
            return resultado;
        }

        /// <summary>
        /// Encofrados del mismo anfitrión cuya caja se solapa con la de un panel nuevo en al menos
        /// la mitad del volumen menor.
        /// </summary>
        public List<ElementId> Coincidencias(string claveAnfitrion, BoundingBoxXYZ caja)
        {
            List<ElementId> resultado = new List<ElementId>();
            if (caja == null || string.IsNullOrWhiteSpace(claveAnfitrion)) return resultado;
            // Only pieces of the same host are compared. An unknown host gives an empty list.
            if (!_porAnfitrion.TryGetValue(claveAnfitrion, out List<Pieza> lista)) return resultado;

            foreach (Pieza pieza in lista)
                if (Solapan(caja, pieza.Caja)) resultado.Add(pieza.Id);
            return resultado;
        }

        public void Olvidar(ElementId id)
        {
            if (id == null) return;
            // The id is removed from every list that holds it. Total drops once for each list that
            // lost it.
            foreach (List<Pieza> lista in _porAnfitrion.Values)
                if (lista.RemoveAll(p => p.Id == id) > 0) Total--;
        }

        private static bool Solapan(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            // Each axis overlap is the smaller Max minus the larger Min. Boxes spanning 0–2 and
            // 1–3 on every axis overlap 1×1×1 = 1, against a smaller volume of 8. Since 1 < 4,
            // they do not match.
            double X = Math.Min(a.Max.X, b.Max.X) - Math.Max(a.Min.X, b.Min.X);
            double Y = Math.Min(a.Max.Y, b.Max.Y) - Math.Max(a.Min.Y, b.Min.Y);
            double Z = Math.Min(a.Max.Z, b.Max.Z) - Math.Max(a.Min.Z, b.Min.Z);
            // Boxes that only touch, or are apart, on any axis have no overlap.
            if (X <= 0 || Y <= 0 || Z <= 0) return false;

            double interseccion = X * Y * Z;
            double menor = Math.Min(Volumen(a), Volumen(b));
            // A box of near-zero volume never matches, which keeps the threshold from becoming
            // zero.
            return menor > 1e-9 && interseccion >= menor * SOLAPE_MINIMO;
        }

        /// <summary>
        /// Negative extents count as zero, so an inverted box has volume 0.
        /// </summary>
        private static double Volumen(BoundingBoxXYZ c)
        { return Math.Max(0, c.Max.X - c.Min.X) * Math.Max(0, c.Max.Y - c.Min.Y) * Math.Max(0, c.Max.Z - c.Min.Z); }

        private static string Leer(Element elemento, string nombre)
        {
            try
            {
                Parameter p = elemento.LookupParameter(nombre);
                return p?.AsString() ?? string.Empty;
            }
            catch (Exception)
            { return string.Empty; }
        }

        /// <summary>
        /// Holds an element id together with its box as read at collection time.
        /// </summary>
        private sealed class Pieza
        {
            public Pieza(ElementId id, BoundingBoxXYZ caja)
            {
                Id = id;
                Caja = caja;
            }

            public ElementId Id { get; }
            public BoundingBoxXYZ Caja { get; }
        }
    }
}
