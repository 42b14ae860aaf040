/*
 * Lists the wall and floor types that have a usable thickness, as EncofraTipoItem entries sorted
 * by name. Thickness is kept in feet, Revit's internal length unit.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Localization;
using MelmeBex.Models.EncofraModelado;
using Diagnostics2;

namespace MelmeBex.Helpers.EncofraModelado
{
    public static class EncofraTipos
    {
        public static List<EncofraTipoItem> Muros(Document doc)
        {
            var lista = new List<EncofraTipoItem>();
            if (doc == null) return lista;
            try
            {
                var tipos = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>();
                foreach (var tipo in tipos)
                {
                    // Only basic walls are kept; curtain and stacked types are skipped.
                    if (tipo.Kind != WallKind.Basic) continue;
                    double espesor = 0;
                    // The inner catch lets one unreadable type fall to zero thickness and be
                    // skipped, instead of ending the whole listing.
                    try { espesor = tipo.Width; } catch (System.Exception ex) { ErrorLogger.LogException("EncofraModelado", "EncofraTipos.Muros", ex); }
                    // Types at or below 1e-6 ft are treated as having no thickness.
                    if (espesor <= 1e-6) continue;
                    lista.Add(new EncofraTipoItem { Id = tipo.Id, Nombre = tipo.Name, EspesorPies = espesor });
                }
            }
            catch (System.Exception ex) { ErrorLogger.LogException("EncofraModelado", "EncofraTipos.Muros", ex); }

            // The sort runs even after a failure, so whatever was gathered before the error is
            // still returned in order.
            lista.Sort((a, b) => string.Compare(a.Nombre, b.Nombre, System.StringComparison.CurrentCulture));
            return lista;
        }

        public static List<EncofraTipoItem> Suelos(Document doc)
        {
            var lista = new List<EncofraTipoItem>();
            if (doc == null) return lista;
            try
            {
                var tipos = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>();
                foreach (var tipo in tipos)
                {
                    double espesor = 0;
                    try
                    {
                        var estructura = tipo.GetCompoundStructure();
                        // A floor type without a compound structure keeps zero thickness and is
                        // dropped by the check below.
                        if (estructura != null) espesor = estructura.GetWidth();
                    }
                    catch (System.Exception ex) { ErrorLogger.LogException("EncofraModelado", "EncofraTipos.Suelos", ex); }
                    if (espesor <= 1e-6) continue;
                    lista.Add(new EncofraTipoItem { Id = tipo.Id, Nombre = tipo.Name, EspesorPies = espesor });
                }
            }
            catch (System.Exception ex) { ErrorLogger.LogException("EncofraModelado", "EncofraTipos.Suelos", ex); }

            lista.Sort((a, b) => string.Compare(a.Nombre, b.Nombre, System.StringComparison.CurrentCulture));
            return lista;
        }
    }
}
