/*
 * Supplies the masonry dead-load data for the shed: a fixed density, the wall thickness options
 * offered for selection, and a lookup that turns the chosen option text back into metres.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Helpers.Naves
{
    /// <summary>
    /// Datos de la albañilería que entra como carga muerta de la nave: espesores
    /// de paño disponibles y densidad de la fábrica.
    /// </summary>
    public static class NaveAlbanileria
    {
        /// <summary>Densidad aparente de la fábrica, en kg/m³.</summary>
        public const double DensidadKgM3 = 1800.0;

        /// <summary>Espesor nominal del paño en metros, a partir de la opción elegida.</summary>
        public static double EspesorM(string opcion)
        {
            // Matches on the number inside the text. Any option containing neither "0.24" nor
            // "0.12", the Soga entry included, yields 0.15. A null option throws.
            if (opcion.Contains("0.24")) return 0.24;
            if (opcion.Contains("0.12")) return 0.12;
            return 0.15;
        }

        /// <summary>Espesores de paño disponibles en el desplegable.</summary>
        public static IReadOnlyList<string> Espesores { get; } = new[] { "Cabeza 0.24 m", "Soga 0.15 m", "Canto 0.12 m" };
    }
}
