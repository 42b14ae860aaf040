/*
 * Finds the doors, windows, curtain panels and Opening elements cut into a wall and maps each one
 * onto the wall's unrolled face in metres. Revit is asked for the wall's inserts, and only real
 * openings are kept. Each opening's bounding box is turned into eight model-space corners, and
 * each corner is projected with WallFace.ToLocalCoords. The (u, z) extents of those corners become
 * a HuecoPlano padded by a fixed margin. Openings with no size or lying wholly outside the face
 * width are dropped. A failing insert query is logged and gives an empty list.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using MelmeBex.Models.PerfilMuro;

namespace ViewTemplateDefaults
{
    /// <summary>Huecos (puertas/ventanas/aberturas) expuestos sobre el contorno DESARROLLADO de un muro.</summary>
    public static class OpeningExtractor
    {
        /// <summary>
        /// Margin in metres added on every side of an opening, so a door spanning u 1.00 to 1.90
        /// becomes 0.99 to 1.91.
        /// </summary>
        private const double HolguraM = 0.01;

        /// <summary>Aberturas reales insertadas en el muro <paramref name="muro"/>, expresadas en
        /// (U, Z) en metros respecto al contorno desarrollado <paramref name="perfil"/>.
        /// Sin aberturas → lista vacía.</summary>
        public static List<HuecoPlano> ExtractOpenings(Autodesk.Revit.DB.Wall muro, WallFace perfil)
        {
            var huecos = new List<HuecoPlano>();
            // Null input returns the empty list rather than throwing, so callers can always
            // iterate the result.
            if (muro == null || perfil == null) return huecos;

            var doc = muro.Document;
            if (doc == null) return huecos;

            ICollection<ElementId> idsInsertos;
            try
            {
                // All four flags are on, so openings, shadows, embedded walls and shared embedded
                // inserts all come back; IsRealOpening does the filtering afterwards.
                idsInsertos = muro.FindInserts(true, true, true, true);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(App.Resources.StringTable.DecodedString210(),
                    App.Resources.StringTable.GetString4913(), ex);
                return huecos;
            }
            if (idsInsertos == null || idsInsertos.Count == 0) return huecos;

            foreach (var idInserto in idsInsertos)
            {
                var elemento = doc.GetElement(idInserto);
                if (elemento == null) continue;

                if (!IsRealOpening(elemento)) { continue; }

                // Passing null asks for the model-space box; elements with no geometry give null
                // and are skipped.
                var caja = elemento.get_BoundingBox(null);
                if (caja == null) continue;

                // Huella axial de la caja sobre el contorno desarrollado.
                double u0 = double.MaxValue, u1 = double.MinValue;
                double z0 = double.MaxValue, z1 = double.MinValue;
                foreach (var punto in BoxCorners(caja))
                {
                    double u, z;
                    perfil.ToLocalCoords(punto, out u, out z);
                    u0 = Math.Min(u0, u);
                    u1 = Math.Max(u1, u);
                    z0 = Math.Min(z0, z);
                    z1 = Math.Max(z1, z);
                }

                if (u0 > u1) continue;

                var hueco = new HuecoPlano
                {
                    U0M = u0 - HolguraM,
                    U1M = u1 + HolguraM,
                    Z0M = z0 - HolguraM,
                    Z1M = z1 + HolguraM,
                };

                // Drops any opening whose AnchoM or AltoM is not positive after padding.
                if (hueco.AnchoM <= 0 || hueco.AltoM <= 0) continue;
                // Descarta lo que no toca el intervalo útil del perfil.
                if (hueco.U1M <= 0 || hueco.U0M >= perfil.AnchoM) continue;
                // Only the bottom is clamped; the U ends and the top edge keep their padded
                // values.
                if (hueco.Z0M < 0) hueco.Z0M = 0; // sobre el desarrollo

                huecos.Add(hueco);
            }

            return huecos;
        }

        /// <summary>Es una abertura REAL: un <see cref="Opening"/> o una instancia de
        /// puerta, ventana o panel de muro cortina.</summary>
        private static bool IsRealOpening(Autodesk.Revit.DB.Element elemento)
        {
            if (elemento is Autodesk.Revit.DB.Opening) return true;
            var categoria = elemento.Category;
            if (categoria == null) return false;
            var builtIn = App.BrickEdges.CategoryExtensions.GetBuiltInCategory(categoria);
            // Any other category, such as walls or generic models found as inserts, is not treated
            // as an opening.
            return builtIn == Autodesk.Revit.DB.BuiltInCategory.OST_Doors
                || builtIn == Autodesk.Revit.DB.BuiltInCategory.OST_Windows
                || builtIn == Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallPanels;
        }

        /// <summary>Esquinas de la caja alineada a ejes del hueco (mín + máx).</summary>
        private static IEnumerable<XYZ> BoxCorners(BoundingBoxXYZ caja)
        {
            // Only Min and Max pass through the box transform, then each axis is re-sorted, so a
            // flipped transform still yields an ordered model-space box.
            var cmin = caja.Transform.OfPoint(caja.Min);
            var cmax = caja.Transform.OfPoint(caja.Max);
            var xs = new[] { Math.Min(cmin.X, cmax.X), Math.Max(cmin.X, cmax.X) };
            var ys = new[] { Math.Min(cmin.Y, cmax.Y), Math.Max(cmin.Y, cmax.Y) };
            var zs = new[] { Math.Min(cmin.Z, cmax.Z), Math.Max(cmin.Z, cmax.Z) };
            // Yields the eight corners lazily, x slowest and z fastest.
            foreach (var x in xs)
                foreach (var y in ys)
                    foreach (var z in zs)
                        yield return new XYZ(x, y, z);
        }
    }
}
