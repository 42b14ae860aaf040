/*
 * Reads the picked element into the data the rebar windows suggest from: its name, its thickness
 * (a floor's thickness parameter, else none), and the project's bar types sorted by diameter.
 * The strengths keep their safe defaults, as the model does not carry them.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Evvilin.Structural;

namespace RalnoVan.Helpers
{
    /// <summary>Datos del elemento elegido para la vista previa y las sugerencias.</summary>
    internal static class VistaPreviaElemento
    {
        public static ElementoEstructural Obtener(Document doc, Element elemento, TipoElementoPreview tipo)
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
            };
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
