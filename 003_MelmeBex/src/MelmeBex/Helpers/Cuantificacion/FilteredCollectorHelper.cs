/*
 * Gathers the instances of one model category for quantity take-off, dropping elements that belong
 * to a non-primary design option or to an assembly. It can also keep only the elements that
 * satisfy a filter specification checked by FiltroCuantificacion. Every public query catches
 * failures and returns an empty list, so callers cannot tell an error from an empty category.
 * GetLevels does not depend on the other methods and returns levels sorted by elevation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Expone métodos para obtener colecciones de elementos y niveles de
    /// un documento Revit, con soporte de filtrado genérico por parámetro.
    /// </summary>
    public static class FilteredCollectorHelper
    {
        /// <summary>
        /// Obtiene todos los elementos de una categoría dada, excluyendo
        /// los tipos de elemento, para poder inspeccionar sus parámetros.
        /// </summary>
        public static List<Element> GetElements(Document doc, BuiltInCategory bic)
        {
            try
            {
                // Element types are excluded before EsCuantificable runs, so the checks only ever
                // see placed instances.
                return new FilteredElementCollector(doc)
                    .OfCategory(bic)
                    .WhereElementIsNotElementType()
                    .Where(e => EsCuantificable(e))
                    .ToList();
            }
            catch { return new List<Element>(); }
        }

        /// <summary>
        /// Obtiene elementos de una categoría aplicando eventualmente un filtro
        /// con la sintaxis de <see cref="FiltroCuantificacion"/> (vacío ⇒ sin filtro).
        /// </summary>
        public static List<Element> GetElementsWithFilter(
            Document doc,
            BuiltInCategory bic,
            string filterSpec)
        {
            // A null or empty specification skips parameter filtering entirely and returns the
            // same set as GetElements.
            if (string.IsNullOrEmpty(filterSpec))
                return GetElements(doc, bic);

            try
            {
                var collector = new FilteredElementCollector(doc)
                    .OfCategory(bic)
                    .WhereElementIsNotElementType();

                var result = new List<Element>();
                foreach (var elem in collector)
                {
                    // The fixed checks run first, so the parameter filter is evaluated only for
                    // elements that would be counted.
                    if (EsCuantificable(elem) && CumpleFiltro(elem, filterSpec))
                        result.Add(elem);
                }
                return result;
            }
            catch { return new List<Element>(); }
        }

        /// <summary>
        /// true si el elemento pasa los filtros fijos de metrado:
        /// - DesignOption: solo la opción primaria.
        /// - Parte de un Assembly (cuyo componente se cuenta a través del assembly).
        /// </summary>
        public static bool EsCuantificable(Element elem)
        {
            if (elem == null)
                return false;
            try
            {
                var dop = elem.DesignOption;
                // Elements in the main model have no design option and pass; only members of a
                // secondary option are dropped.
                if (dop != null && !dop.IsPrimary)
                    return false;
            }
            catch (Exception e)
            {
                // A failure reading the design option is logged, and the element goes on to the
                // assembly check instead of being excluded.
                Diagnostics2.ErrorLogger.LogException("Cuantificacion", "FilteredCollectorHelper.EsCuantificable", e);
            }

            // Parte de un Assembly: se cuenta el assembly, no cada componente suelto.
            try
            {
                var pAsm = elem.get_Parameter(BuiltInParameter.ASSEMBLY_INSTANCE_PARAM);
                // For an assembly member this parameter holds the id of the assembly instance; a
                // valid id means the element is counted through that assembly, so it is excluded
                // here.
                if (pAsm != null && pAsm.HasValue && pAsm.StorageType == StorageType.ElementId)
                {
                    var asmId = pAsm.AsElementId();
                    if (asmId != null && asmId != ElementId.InvalidElementId)
                        return false;
                }
            }
            catch (Exception e)
            {
                Diagnostics2.ErrorLogger.LogException("Cuantificacion", "FilteredCollectorHelper.EsCuantificable", e);
            }
            // Any element not rejected by the two checks is counted, including when both checks
            // failed and were only logged.
            return true;
        }

        /// <summary>
        /// Comprueba si un elemento cumple la especificación de filtrado
        /// (delegado a <see cref="FiltroCuantificacion"/>).
        /// </summary>
        public static bool CumpleFiltro(Element elem, string filterSpec)
        {
            return FiltroCuantificacion.Cumple(elem, filterSpec);
        }

        /// <summary>
        /// Obtiene todos los niveles del documento ordenados por cota.
        /// </summary>
        public static List<Level> GetLevels(Document doc)
        {
            try
            {
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();
            }
            catch { return new List<Level>(); }
        }
    }
}
