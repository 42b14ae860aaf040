/*
 * Collects the 3D points used to estimate elevations. A topography surface gives its own points, a
 * floor gives the vertices of its slab shape editor, and any other element gives an empty list. An
 * error while reading floor vertices is logged, and the points gathered before it are still
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Finishes;

namespace ContractDocuments;

/// <summary>
/// Extrae vertices de superficies topograficas para calcular cotas por IDW.
/// </summary>
public static class TopographyPoints
{
    /// <summary>Obtiene todos los vertices de una topografía Revit (TopographySurface o Floor).</summary>
    public static List<XYZ> GetPoints(Element elemento)
    {
        if (elemento is TopographySurface ts)
        {
            return ts.GetPoints().ToList();
        }

        SlabShapeEditor? editor = ObtenerEditorForma(elemento);
        if (editor is null) return [];

        List<XYZ> puntos = [];
        try
        {
            foreach (SlabShapeVertex v in editor.SlabShapeVertices)
                puntos.Add(v.Position);
        }
        catch (Exception ex)
        {
            Licensing.Logger.LogError("TopographyGeometryExtractor", "ObtenerPuntos: " + ex.Message);
        }
        return puntos;
    }

    private static SlabShapeEditor? ObtenerEditorForma(Element elemento)
    {
        try
        {
            // Non-floor elements fall through to null, which GetPoints turns into an empty list.
            if (elemento is Floor floor) return floor.SlabShapeEditor;
        }
        catch (Exception ex)
        {
            Licensing.Logger.LogError("TopographyGeometryExtractor", "ObtenerEditorForma", ex);
        }
        return null;
    }
}
