/*
 * Lists every curve element in the document as a ViewRecord with its kind and line style name.
 * When the curve belongs to a view, the record also holds that view's id, name, localized type
 * name and template flag. Views are fetched once per id through a dictionary that also stores null
 * results. Each lookup falls back to a fixed value or Otra when a read fails, so one bad element
 * never stops the listing.
 */
using System;
using System.Collections.Generic;
using MelmeBex.Localization;
using Autodesk.Revit.DB;
using App.Resources;
using Diagnostics2;
using ViewTemplateDefaults;

namespace App.BrickEdges
{
    public static class CurveInfoBuilder
    {
        public static List<ViewRecord> GetCurveElementInfos(Document doc)
        {
            var lista = new List<ViewRecord>();
            if (doc == null) return lista;

            // Keyed by the long view id. Storing null results means an id that is not a View is
            // fetched only once.
            var vistas = new Dictionary<long, View>();
            foreach (Element elem in new FilteredElementCollector(doc).OfClass(typeof(CurveElement)).WhereElementIsNotElementType())
            {
                CurveElement curva = elem as CurveElement;
                if (curva == null) continue;

                var info = new ViewRecord { Clase = GetCurveKind(curva), Estilo = GetLineStyleName(curva) };
                ElementId vistaId = curva.OwnerViewId;
                if (vistaId != null && vistaId != ElementId.InvalidElementId)
                {
                    long clave = ElementIdConverter.ToLong(vistaId);
                    View vista;
                    if (!vistas.TryGetValue(clave, out vista))
                    {
                        vista = doc.GetElement(vistaId) as View;
                        vistas[clave] = vista;
                    }
                    // An owner id that does not resolve to a View leaves the view fields unset, as
                    // does a missing owner.
                    if (vista != null)
                    {
                        info.VistaId = clave;
                        info.Vista = vista.Name;
                        info.TipoVista = GetViewTypeName(vista);
                        info.EsPlantilla = vista.IsTemplate;
                    }
                }
                lista.Add(info);
            }
            return lista;
        }

        public static CurveKind GetCurveKind(CurveElement curva)
        {
            if (curva == null) return CurveKind.Otra;
            // The sketch test runs first, so lines in those two categories report Boceto whatever
            // their CurveElementType says.
            if (IsSketchLine(curva)) return CurveKind.Boceto;

            try
            {
                switch (curva.CurveElementType)
                {
                    case CurveElementType.ModelCurve:
                        return CurveKind.Modelo;
                    case CurveElementType.DetailCurve:
                        return CurveKind.Detalle;
                    case CurveElementType.SymbolicCurve:
                        return CurveKind.Simbolica;
                    case CurveElementType.ReferenceLine:
                        return CurveKind.Referencia;
                    case CurveElementType.RoomSeparation:
                        return CurveKind.SeparacionAmbiente;
                    case CurveElementType.AreaSeparation:
                        return CurveKind.SeparacionArea;
                    case CurveElementType.SpaceSeparation:
                        return CurveKind.SeparacionEspacio;
                    default:
                        // Any other curve type, and any exception while reading it, maps to Otra.
                        return CurveKind.Otra;
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString552(), StringTable.GetString561(), ex);
                return CurveKind.Otra;
            }
        }

        private static bool IsSketchLine(CurveElement curva)
        {
            try
            {
                Category cat = curva.Category;
                if (cat == null) return false;
                long id = ElementIdConverter.ToLong(cat.Id);
                // Curves in either of these two fixed built-in category ids count as sketch lines.
                return id == -2000045L || id == -2000043L;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString552(), StringTable.GetString562(), ex);
                return false;
            }
        }

        /// <summary>
        /// Tries the style name, then the category name, then a fixed fallback text. A style with a
        /// blank name also falls through.
        /// </summary>
        public static string GetLineStyleName(CurveElement curva)
        {
            try
            {
                Element estilo = curva?.LineStyle;
                if (estilo != null && !string.IsNullOrWhiteSpace(estilo.Name)) return estilo.Name;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString552(), StringTable.GetString563(), ex);
            }

            try
            {
                return curva?.Category?.Name ?? StringTable.GetString564();
            }
            catch
            {
                return StringTable.GetString564();
            }
        }

        public static string GetViewTypeName(View vista)
        {
            if (vista == null) return StringTable.GetString564();

            try
            {
                // The lookup key is a fixed prefix plus the ViewType enum name, for example the
                // prefix plus "FloorPlan" for a floor plan.
                string clave = string.Concat(StringTable.GetString565(), vista.ViewType.ToString());
                string texto = Lang.Get(clave);
                // When Lang.Get returns the key framed by two fixed strings, the plain enum name
                // is shown instead.
                return texto == string.Concat(StringTable.GetString566(), clave, StringTable.GetString567())
                    ? vista.ViewType.ToString()
                    : texto;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString552(), StringTable.GetString568(), ex);
                return StringTable.GetString564();
            }
        }
    }
}
