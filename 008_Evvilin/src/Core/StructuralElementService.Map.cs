/*
 * Turns one Revit element into an ElementoEstructural: identity, family and type names, level,
 * mark and material, the bounding box with its plan sizes (Largo the longer side, Ancho the
 * shorter) and height in feet, and the end points of a curve-based element (or the insertion
 * point of a point-based one as its start).
 */
using System;
using Autodesk.Revit.DB;
using Evvilin.Structural.Models.StructuralIntelligence;

namespace Core
{
    public sealed partial class StructuralElementService
    {
        private ElementoEstructural Map(Element e, CategoriaEstructural categoria)
        {
            var doc = _docService.Document;
            var tipo = doc.GetElement(e.GetTypeId()) as ElementType;
            var simbolo = (e as FamilyInstance)?.Symbol ?? tipo as FamilySymbol;
            var bb = e.get_BoundingBox(null);
            var elemento = new ElementoEstructural
            {
                ElementoId = e.Id.ToLongValue(),
                RevitElementId = e.Id,
                Nombre = e.Name,
                Familia = simbolo?.FamilyName ?? tipo?.FamilyName ?? string.Empty,
                Tipo = simbolo?.Name ?? tipo?.Name ?? string.Empty,
                Nivel = (doc.GetElement(e.LevelId) as Level)?.Name,
                Mark = e.LookupParameter(SIConstants.ParametrosRequeridos[0])?.AsString(),
                Material = (doc.GetElement(e.LookupParameter("Structural Material")?.AsElementId() ?? ElementId.InvalidElementId) as Material)?.Name,
                Categoria = e.Category?.Name ?? string.Empty,
                ElementoRevit = e,
                BoundingBox = bb,
                CategoriaEnum = categoria
            };
            if (bb != null)
            {
                double dx = bb.Max.X - bb.Min.X, dy = bb.Max.Y - bb.Min.Y;
                elemento.LargoFt = Math.Max(dx, dy);
                elemento.AnchoFt = Math.Min(dx, dy);
                elemento.AltoFt = bb.Max.Z - bb.Min.Z;
            }
            switch (e.Location)
            {
                case LocationCurve lc when lc.Curve != null:
                    elemento.PuntoInicio = lc.Curve.GetEndPoint(0);
                    elemento.PuntoFin = lc.Curve.GetEndPoint(1);
                    break;
                case LocationPoint lp:
                    elemento.PuntoInicio = lp.Point;
                    break;
            }
            return elemento;
        }
    }
}
