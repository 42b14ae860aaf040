/*
 * Builds the per-usage circuit records and Revit lookups that routing draws on. For each
 * electrical system, CircuitoDe makes one Circuit2 per usage, with an id derived from the system's
 * element id. BuscarTipo picks the first catalog type whose name matches the usage's keywords.
 * CategoriaDelUso gives the fixture category to query for a usage. The two converters move lengths
 * between Revit's internal units and meters.
 */
using System.Collections.Generic;
using System.Linq;
using App.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using CompletenessCheck;

namespace Electrical.Catalog
{
    public static class CircuitSizer
    {
        private const string MODULO = "SelreTix";

        private const double HOLGURA_SOBRE_TECHO_M = 0.10;
        private const double COTA_RESERVA_M = 2.80;
        private const double MARGEN_OBSTACULO_M = 0.05;

        private static readonly BuiltInCategory[] CategoriasEstorbo = new[]
        {
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_CableTray,  BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_PipeCurves,
        };

        /// <summary>Los dos usos.</summary>
        private static readonly LoadUsage[] Usos =
        { LoadUsage.Iluminacion, LoadUsage.Tomacorrientes };

        /// <summary>Circuito de un sistema para un uso (uno por uso de cada
        /// sistema).</summary>
        private static Circuit2 CircuitoDe(ElectricalSystem a, LoadUsage uso)
            => new Circuit2
            {
                Id = ElementIdConverter.ToLongId(a.Id) * 2L
                     + (int)uso,
                SistemaId = ElementIdConverter.ToLongId(a.Id),
                Panel = a.PanelName ?? StringTable.GetString56(),
                Nombre = a.Name ?? StringTable.GetString56(),
                Awg = 12,
                Categoria = uso
            };

        /// <summary>
        /// Busca el tipo del uso por palabra clave en la lista dada; null si no
        /// hay lista o ninguno coincide.
        /// </summary>
        public static ElementRef BuscarTipo(
            System.Collections.Generic.IReadOnlyList<ElementRef> tipos, LoadUsage uso) =>
            tipos == null ? null : tipos.FirstOrDefault(t => RouteHelper.MatchesKeywords(t.Nombre, uso));

        /// <summary>Categoria de Revit de los aparatos de cada uso.</summary>
        private static BuiltInCategory CategoriaDelUso(LoadUsage uso)
            => uso == LoadUsage.Tomacorrientes
                ? BuiltInCategory.OST_ElectricalFixtures
                : BuiltInCategory.OST_LightingFixtures;

        /// <summary>
        /// UnitUtils treats the input as Revit internal length, in feet, so 1 ft returns 0.3048 m;
        /// MetrosAFt does the inverse.
        /// </summary>
        private static double FtAMetros(double ft) => UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Meters);
        private static double MetrosAFt(double m)  => UnitUtils.ConvertToInternalUnits(m, UnitTypeId.Meters);
    }
}
