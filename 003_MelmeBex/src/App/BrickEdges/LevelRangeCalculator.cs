/*
 * Measures vertical distances between a model's levels and turns them into view range values. The
 * constructor captures the levels once, sorted by elevation, and the nearest-above and
 * nearest-below lookups rely on that order. Heights come out in metres, and GetViewRangeInFeet
 * converts the range back to Revit's internal feet.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Models.ViewTemplates;

namespace App.BrickEdges
{
    internal sealed class LevelRangeCalculator
    {
        /// <summary>
        /// Feet per metre; Revit stores lengths internally in feet.
        /// </summary>
        private const double PiesPorMetro = 3.280839895013123;
        private readonly List<Level> _niveles;
        internal const MelmeBex.Models.ViewTemplates.IntencionDeVista Planta = MelmeBex.Models.ViewTemplates.IntencionDeVista.Planta;

        internal LevelRangeCalculator(Document documento)
        {
            _niveles = new FilteredElementCollector(documento)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(n => n.Elevation)
                .ToList();
        }

        /// <summary>Detecta la intención probable de una vista por su ViewRange.</summary>
        internal static IntencionDeVista GetViewIntent(ViewRangeSettings rango)
        {
            if (rango == null) return MelmeBex.Models.ViewTemplates.IntencionDeVista.Planta;
            // This check runs before the cut plane check, so a range with both a negative offset
            // and a high cut plane is classed as foundation.
            if (rango.BottomOffset < -0.01 || rango.DepthOffset < -0.01) return IntencionDeVista.Cimentacion;
            if (rango.CutPlaneOffset >= 2.0) return IntencionDeVista.CieloRaso;
            return IntencionDeVista.Planta;
        }

        /// <summary>Altura hasta el nivel de arriba en metros. Si no hay nivel por encima, retorna la altura hasta el nivel de abajo.</summary>
        internal double GetStoryHeight(Level nivel)
        {
            var consulta = nivel;
            // In the ascending list, the first level more than 0.01 ft higher is the nearest one
            // above; levels at 0 and 13.1234 ft give 13.1234 / 3.2808 ≈ 4.0 m.
            var valor = _niveles.FirstOrDefault(n => n.Elevation > consulta.Elevation + 0.01);
            if (valor != null) return (valor.Elevation - consulta.Elevation) / PiesPorMetro;
            // The top level reuses the height below it; with only one level this yields 0.
            return GetDistanceToLowerLevel(nivel);
        }

        internal bool HasNegligibleStoryHeight(Level nivel) => GetStoryHeight(nivel) <= 0.01;

        /// <summary>Altura hasta el nivel debajo en metros.</summary>
        internal double GetDistanceToLowerLevel(Level nivel)
        {
            var consulta = nivel;
            // The last match in ascending order is the closest level below; the tolerance keeps
            // levels at the same elevation from counting.
            var valor = _niveles.LastOrDefault(n => n.Elevation < consulta.Elevation - 0.01);
            return valor == null ? 0.0 : (consulta.Elevation - valor.Elevation) / PiesPorMetro;
        }

        /// <summary>Calcula el rango de vista según intención.</summary>
        internal (double Top, double CutPlane, double Bottom, double Depth) GetViewRange(Level nivel, IntencionDeVista intencion)
            => RangoCalculo.Calcular(GetStoryHeight(nivel), GetDistanceToLowerLevel(nivel), intencion);

        /// <summary>Versión que devuelve valores en pies.</summary>
        internal (double Top, double CutPlane, double Bottom, double Depth) GetViewRangeInFeet(Level nivel, IntencionDeVista intencion)
        {
            var (top, cutPlane, bottom, depth) = GetViewRange(nivel, intencion);
            return (top * PiesPorMetro, cutPlane * PiesPorMetro, bottom * PiesPorMetro, depth * PiesPorMetro);
        }
    }
}
