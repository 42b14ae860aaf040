/*
 * Reads the picked element into the data the rebar windows suggest from: its name, its thickness
 * (a floor's thickness parameter), a wall's thickness and length or a beam's or column's section
 * as Lectura reads them, the largest rebar cover the model gives its faces, the type names of the
 * whole selection (more than one warns of a mixed selection), and the project's bar types sorted
 * by diameter. The strengths keep their safe defaults, as the model does not carry them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Evvilin.Structural;
using RalnoVan.Models;

namespace RalnoVan.Helpers
{
    /// <summary>Datos del elemento elegido para la vista previa y las sugerencias.</summary>
    internal static class VistaPreviaElemento
    {
        public static ElementoEstructural Obtener(Document doc, Element elemento, TipoElementoPreview tipo, IEnumerable<Element>? seleccion = null)
        {
            var datos = new ElementoEstructural
            {
                Nombre = elemento?.Name ?? "",
                Tipo = tipo switch
                {
                    TipoElementoPreview.Escalera => TipoElemento.Escalera,
                    TipoElementoPreview.Columna => TipoElemento.Columna,
                    TipoElementoPreview.Placa => TipoElemento.Placa,
                    TipoElementoPreview.Viga => TipoElemento.Viga,
                    _ => TipoElemento.Losa,
                },
                AltoMm = (elemento?.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble() ?? 0) * RebarUtils.FtToMm,
                RecubrimientoMm = new[] { BuiltInParameter.CLEAR_COVER_EXTERIOR, BuiltInParameter.CLEAR_COVER_INTERIOR,
                        BuiltInParameter.CLEAR_COVER_OTHER, BuiltInParameter.CLEAR_COVER_TOP, BuiltInParameter.CLEAR_COVER_BOTTOM }
                    .Select(p => doc.GetElement(elemento?.get_Parameter(p)?.AsElementId() ?? ElementId.InvalidElementId) as RebarCoverType)
                    .Max(c => c?.CoverDistance ?? 0) * RebarUtils.FtToMm,
                SeccionesSeleccion = (seleccion ?? new[] { elemento }).Where(e => e != null).Select(e => e.Name).Distinct().ToList(),
            };
            TipoDePieza? pieza = tipo switch
            {
                TipoElementoPreview.Placa => TipoDePieza.Placa,
                TipoElementoPreview.Columna => TipoDePieza.Columna,
                TipoElementoPreview.Viga => TipoDePieza.Viga,
                _ => null,
            };
            if (elemento != null && pieza != null)
            {
                // Lectura lays a placa out as its length (Ancho) by its thickness (Peralto); the
                // suggestions take the thickness as the least side.
                FormaDeRefuerzo m = Lectura.Datos(doc, elemento, pieza.Value, Array.Empty<BarSize>());
                datos.AnchoMm = pieza == TipoDePieza.Placa ? m.PeraltoMm : m.AnchoMm;
                datos.AltoMm = pieza == TipoDePieza.Placa ? m.AnchoMm : m.PeraltoMm;
            }
            datos.Barras = new FilteredElementCollector(doc)
                .OfClass(typeof(RebarBarType))
                .Cast<RebarBarType>()
                .Select(t => new BarraRebar { Nombre = t.Name, Etiqueta = t.Name, DiametroMm = t.BarDiameterFt() * RebarUtils.FtToMm })
                .OrderBy(b => b.DiametroMm)
                .ToList();
            return datos;
        }
    }
}
