/*
 * Lays out a uniform run on a shape-driven bar as a fixed number of bars at a fixed spacing. It
 * then checks which way the set grew and flips it if it runs against the requested direction. Runs
 * of one bar or with near-zero spacing are left untouched. Any API error is logged and ignored,
 * leaving whatever layout had been reached.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Fija de entrada en el colector la cantidad, el paso y el sentido del tramo.
    /// </summary>
    internal static class RepartoDeConjunto
    {
        /// <param name="direccion">
        /// Hacia dónde cae el tramo. Revit reparte en el sentido de la normal de la
        /// barra, y el tramo decide cuál es: hay que decírselo, o el colector quedará
        /// saliéndose de la cara.
        /// </param>
        public static void Aplicar(Rebar barra, StirrupSets.UniformRun tramo, XYZ direccion)
        {
            // Spacing at or below 0.0001 counts as zero, and a single bar needs no layout.
            if (tramo.Count <= 1 || tramo.Spacing <= 0.0001) return;

            try
            {
                var acceso = barra.IsRebarShapeDriven() ? barra.GetShapeDrivenAccessor() : null;
                if (acceso == null) return;

                // The third argument is barsOnNormalSide; true is tried first, and false is the
                // flip below.
                acceso.SetLayoutAsNumberWithSpacing(tramo.Count, tramo.Spacing, true, true, true);

                // El sentido de reparto lo da el tramo. Se acomoda y se mide; si no
                // va, se invierte.
                int lugares = barra.NumberOfBarPositions;
                if (lugares > 1)
                {
                    // Vector from the first to the last position. A negative dot product with
                    // direccion means the set grows away from it.
                    var salen = acceso.GetBarPositionTransform(lugares - 1).Origin
                              - acceso.GetBarPositionTransform(0).Origin;
                    if (salen.DotProduct(direccion) < 0)
                        acceso.SetLayoutAsNumberWithSpacing(tramo.Count, tramo.Spacing, false, true, true);
                }
            }
            catch (Exception ex) { Log.Debug("RepartoDeConjunto.Aplicar: " + ex.GetType().Name + ": " + ex.Message); }
        }
    }
}
