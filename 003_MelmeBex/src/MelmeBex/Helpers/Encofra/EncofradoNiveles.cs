/*
 * Finds the floor level below a given height in a Revit document and turns it into a clamped span
 * height, all in feet. AlturaHastaNivelInferior calls CotaNivelInferior. CotaNivelInferior falls
 * back to zRef minus a caller-given height when no level qualifies or reading the levels throws,
 * so both methods always return a number.
 */
using Autodesk.Revit.DB;
using System;
using System.Linq;

namespace MelmeBex.Helpers.Encofra
{
    /// <summary>
    /// Cota del nivel INFERIOR del modelo, para auto-marcar encofrado FAKE
    /// en los TOPES de puntal que llegan hasta ahí (un tope cuyo valor coincide con
    /// el nivel inferior no tiene perfil a recibir: lleva el sello DI=0 FAKE). Mismo
    /// criterio para soleras (husillo) y pilares.
    /// </summary>
    public static class EncofradoNiveles
    {
        /// <summary>
        /// A level must lie more than this margin below the reference, so a level at the reference,
        /// or just under it, is skipped.
        /// </summary>
        private const double MARGEN = 0.05; // 0.05 pie ≈ 1.5 cm de tolerancia bajo la cota de referencia

        /// <summary>
        /// Cota (pies) del nivel más alto que queda más de MARGEN (0.05 pie) POR DEBAJO de
        /// <paramref name="zRef"/> (p. ej. el tope de un puntal, el reborde de una losa): el
        /// criterio ORIGINAL del encofrado «inferior» — los tramos de puntal con
        /// cabeza limpia se extienden hasta el nivel inferior. Si no hay nivel por debajo, o
        /// no se pueden leer los niveles, devuelve <paramref name="zRef"/> − <paramref name="alturaFallback"/>
        /// (conducta previa: no extender).
        /// </summary>
        public static double CotaNivelInferior(Document doc, double zRef, double alturaFallback)
        {
            try
            {
                // Keeps the levels strictly below zRef minus MARGEN and takes the highest of them.
                // For example, with levels at 0, 10 and 19.98 and zRef 20, the result is 10,
                // because 19.98 is within the margin.
                var inferior = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .Where(l => l.Elevation < zRef - MARGEN)
                    .OrderByDescending(l => l.Elevation)
                    .FirstOrDefault();
                if (inferior != null) return inferior.Elevation;
            }
            catch (Exception e)
            { MelmeBex.Utils.DiagLog.Swallow(e, "Encofra/EncofradoNiveles.CotaNivelInferior: no se pudo leer el nivel inferior"); }
            // Reached both when no level lies below and after a swallowed read error.
            return zRef - alturaFallback;
        }

        /// <summary>
        /// Altura (pies) del tramo que termina en el nivel inferior con tope a <paramref name="zTope"/>,
        /// acotada entre <paramref name="min"/> y <paramref name="max"/>.
        /// El mínimo por defecto son 0.9842519685039368 pies (= 300 mm exactos); el máximo,
        /// 39.370078740157474 pies (= 12 000 mm). Si no hay nivel por debajo, la altura es
        /// <paramref name="alturaFallback"/>, acotada igual.
        /// </summary>
        public static double AlturaHastaNivelInferior(Document doc, double zTope, double alturaFallback,
            double min = 0.9842519685039368, double max = 39.370078740157474)
        {
            var cota = CotaNivelInferior(doc, zTope, alturaFallback);
            var h = zTope - cota;
            // The clamp applies after any fallback, so the fallback height is bounded too. A level
            // 50 ft below gives the 39.37 ft maximum, and one 0.5 ft below is raised to the 0.98
            // ft minimum.
            return Math.Max(min, Math.Min(max, h));
        }
    }
}
