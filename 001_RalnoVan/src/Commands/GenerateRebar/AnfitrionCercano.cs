/*
 * Runs one filtered query for element instances whose boxes meet the enlarged box of the element.
 * It keeps the candidates that EsHost accepts and that have a box, and returns the one with the
 * lowest score. It returns null if the element has no box or no candidate qualifies.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RalnoVan.Commands.GenerateRebar;

/// <summary>
/// R-10-f: anfitrión más cercano a un elemento. Entre losas, cimentaciones, vigas y muros cuya caja
/// cruza la del elemento ampliada, se elige el de menor distancia vertical entre su cara superior y
/// la base del elemento; las losas tienen preferencia. El propio elemento queda excluido.
/// </summary>
internal static partial class AnfitrionCercano
{
    public static Element? Buscar(Document doc, Element elemento)
    {
        // Recinto de búsqueda: un nicho más amplio que la caja del elemento en todas las direcciones.
        BoundingBoxXYZ? limites = elemento.get_BoundingBox(null);
        if (limites is null)
            return null;

        // The box is widened by 1.0 on every axis, so candidates up to that distance away in any
        // direction still enter the query.
        var recinto = new Outline(limites.Min - new XYZ(1.0, 1.0, 1.0), limites.Max + new XYZ(1.0, 1.0, 1.0));

        var categorias = new ElementMulticategoryFilter(
            new List<BuiltInCategory>
            {
                BuiltInCategory.OST_Floors,
                BuiltInCategory.OST_Walls,
                BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_StructuralFoundation,
            });

        Element? mejor = null;
        double mejorFalta = double.MaxValue;

        IEnumerable<Element> candidatos = new FilteredElementCollector(doc)
            .WherePasses(categorias)
            .WhereElementIsNotElementType()
            .WherePasses(new BoundingBoxIntersectsFilter(recinto));

        foreach (Element candidato in candidatos)
        {
            if (candidato.Id == elemento.Id || !EsHost(candidato))
                continue;

            BoundingBoxXYZ? caja = candidato.get_BoundingBox(null);
            if (caja is null)
                continue;

            // A candidate without a category is scored as a non-floor.
            bool esForjado = candidato.Category?.Id.Value == (long)BuiltInCategory.OST_Floors;
            // Example: the element base is at Z 10.2. A floor with its top at 10.0 scores 0.2. A
            // beam with its top at 10.1 scores 0.1 + 0.5 = 0.6, so the floor wins. The gap is
            // absolute, so a top above the base scores the same as one the same distance below.
            double falta = Math.Abs(caja.Max.Z - limites.Min.Z) + (esForjado ? 0.0 : 0.5);

            // The strict less-than keeps the first candidate found when scores tie.
            if (falta < mejorFalta)
            {
                mejorFalta = falta;
                mejor = candidato;
            }
        }

        return mejor;
    }
    /// <summary>Un elemento que puede alojar armadura (su RebarHostData es válido).</summary>
    public static bool EsHost(Element e) =>
        Autodesk.Revit.DB.Structure.RebarHostData.GetRebarHostData(e)?.IsValidHost() == true;
}
