/*
 * The budget lines of the three takeoff windows (electrical, sanitary, fire protection): the
 * discipline's elements grouped by category and type, measured in metres for runs (conduit,
 * tray, wire, pipe) and in units otherwise. Pipe network elements go to fire protection when
 * their system classification is a fire one, to sanitary otherwise. The line's code is the type's
 * keynote, which the price book is looked up by. Fire protection lines are split further by the
 * hazard class their system name names (Riesgo: LEVE, MEDIO, GRAVE; empty when it names none).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Electrical.Catalog;

namespace SelreTix.Utils
{
    public static class MetradoMep
    {
        private static readonly BuiltInCategory[] Lineales =
        {
            BuiltInCategory.OST_Conduit, BuiltInCategory.OST_CableTray, BuiltInCategory.OST_Wire, BuiltInCategory.OST_PipeCurves
        };

        private static readonly BuiltInCategory[] Tuberia =
        {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory
        };

        public static BuiltInCategory[] Categorias(string disciplina)
        {
            switch (disciplina)
            {
                case FacadeBridge.Electrico:
                    return new[] { BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting, BuiltInCategory.OST_CableTray,
                        BuiltInCategory.OST_CableTrayFitting, BuiltInCategory.OST_Wire, BuiltInCategory.OST_ElectricalFixtures,
                        BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_LightingDevices };
                case FacadeBridge.Sanitario:
                    return Tuberia.Concat(new[] { BuiltInCategory.OST_PlumbingFixtures }).ToArray();
                case FacadeBridge.ContraIncendios:
                    return new[] { BuiltInCategory.OST_Sprinklers }.Concat(Tuberia).ToArray();
                default:
                    return new BuiltInCategory[0];
            }
        }

        /// <summary>Una partida por categoría y tipo, en el orden de las categorías de la disciplina.</summary>
        public static List<BudgetLine> Partidas(Document doc, string disciplina)
        {
            var partidas = new List<BudgetLine>();
            bool incendios = disciplina == FacadeBridge.ContraIncendios;
            foreach (BuiltInCategory bic in Categorias(disciplina))
            {
                bool lineal = Lineales.Contains(bic);
                string categoria = Category.GetCategory(doc, bic)?.Name ?? bic.ToString();
                IEnumerable<Element> elementos = new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType()
                    .Where(e => !Tuberia.Contains(bic) || EsContraIncendios(e) == incendios);
                foreach (var grupo in elementos.GroupBy(e => (Tipo: doc.GetElement(e.GetTypeId())?.Name ?? e.Name, Riesgo: incendios ? Riesgo(e) : string.Empty))
                    .OrderBy(g => g.Key.Tipo, StringComparer.CurrentCulture).ThenBy(g => g.Key.Riesgo, StringComparer.Ordinal))
                {
                    Element tipo = doc.GetElement(grupo.First().GetTypeId());
                    partidas.Add(new BudgetLine
                    {
                        Codigo = tipo?.get_Parameter(BuiltInParameter.KEYNOTE_PARAM)?.AsString() ?? string.Empty,
                        Descripcion = categoria + " - " + grupo.Key.Tipo,
                        Unidad = lineal ? "m" : "und",
                        Cantidad = lineal ? grupo.Sum(Metros) : grupo.Count(),
                        Elementos = grupo.Count(),
                        Categoria = categoria,
                        Riesgo = grupo.Key.Riesgo
                    });
                }
            }
            return partidas;
        }

        private static bool EsContraIncendios(Element e)
        {
            string clase = e.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM)?.AsString() ?? string.Empty;
            return clase.IndexOf("Fire", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>La clase de riesgo que nombra el sistema: ordinario MEDIO, ligero LEVE, extra o alto GRAVE.</summary>
        private static string Riesgo(Element e)
        {
            string sistema = (e.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)?.AsString() ?? string.Empty).ToUpperInvariant();
            if (sistema.Contains("ORDINARIO") || sistema.Contains("ORDINARY")) return "MEDIO";
            if (sistema.Contains("LIGERO") || sistema.Contains("LIGHT")) return "LEVE";
            if (sistema.Contains("EXTRA") || sistema.Contains("ALTO")) return "GRAVE";
            return string.Empty;
        }

        private static double Metros(Element e)
        {
            double pies = (e.Location as LocationCurve)?.Curve?.Length
                ?? e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.AsDouble() ?? 0;
            return UnitUtils.ConvertFromInternalUnits(pies, UnitTypeId.Meters);
        }
    }
}
