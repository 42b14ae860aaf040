/*
 * Reads the model's schedule views into plain text grids. ListSchedules collects every
 * ViewSchedule, keeps those IsUsable accepts and sorts them by name. ReadSchedule then reads one
 * schedule through the Revit table API, using ShowsHeaders to decide whether the body's first row
 * holds column names and ReadCell for each cell. Failures are contained at each step: the list
 * falls back to empty, a schedule that throws is excluded, a cell that throws reads as empty, and
 * a ScheduleData is always returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Localization;
using App.Resources;
using Annotations;
using Diagnostics2;

namespace ViewTemplateDefaults
{
    /// <summary>
    /// Lectura de tablas de planificación del modelo. Lo que el usuario ya
    /// curó en Revit sale tal cual se ve en la vista, cabecera incluida.
    /// </summary>
    public static class ScheduleReader
    {
        /// <summary>
        /// Tablas de planificación utilizables, por nombre. Se excluyen las
        /// plantillas de vista y las planificaciones del cuadro de rótulos, que
        /// no son datos sino la caja de un rótulo.
        /// </summary>
        public static List<ViewSchedule> ListSchedules(Document documento)
        {
            var lista = new List<ViewSchedule>();
            if (documento == null)
            {
                return lista;
            }

            try
            {
                var tablas = new FilteredElementCollector(documento)
                    .OfClass(typeof(ViewSchedule))
                    .Cast<ViewSchedule>();

                // lista is reassigned only after ToList finishes. If the collector throws, the
                // method logs the error and returns the empty list created above.
                lista = tablas
                    .Where(IsUsable)
                    .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString4704(), StringTable.GetString4705(), ex.Message, ex);
            }

            return lista;
        }

        /// <summary>
        /// Any exception while reading the flags excludes the schedule instead of aborting the
        /// whole list.
        /// </summary>
        private static bool IsUsable(ViewSchedule tabla)
        {
            try
            {
                if (tabla == null || tabla.IsTemplate)
                {
                    return false;
                }

                if (tabla.IsTitleblockRevisionSchedule)
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Lee la tabla con la misma mirada que verá el usuario en la vista: el
        /// cuerpo, con la cabecera cuando la planificación la muestra.
        /// </summary>
        public static ScheduleData ReadSchedule(ViewSchedule tabla)
        {
            // The same fresh ScheduleData is returned on every early exit, so callers get empty
            // headers and rows, with Vacia true, instead of null.
            var resultado = new ScheduleData();
            if (tabla == null)
            {
                return resultado;
            }

            try
            {
                // A failure here is logged and reading continues, leaving Nombre empty and IdVista
                // at zero.
                resultado.Nombre = tabla.Name ?? string.Empty;
                resultado.IdVista = ModelExtensions.ElementIdToLong(tabla.Id);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString4704(), StringTable.GetString4706(), ex);
            }

            TableSectionData datos = null;
            try
            {
                // Only the Body section is read; other sections of the table data are not part of
                // the grid. A null table data also leaves datos null.
                datos = tabla.GetTableData()?.GetSectionData(SectionType.Body);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString4704(), StringTable.GetString4706(), ex.Message, ex);
            }

            if (datos == null)
            {
                return resultado;
            }

            int filas = datos.NumberOfRows;
            int columnas = datos.NumberOfColumns;
            // Zero rows or columns ends the read with no headers, so Columnas is 0 and Vacia is
            // true.
            if (filas <= 0 || columnas <= 0)
            {
                return resultado;
            }

            // Si la planificación muestra cabecera, su primera fila da los
            // nombres de campo; si no, o si la celda está vacía, se nombran
            // por número de columna.
            bool cabeceraVisible = ShowsHeaders(tabla);

            for (int c = 0; c < columnas; c++)
            {
                // One header is always produced per column, whether or not a header row exists.
                // For example, a header row "Tipo", "", "Cantidad" gets its second label from the
                // localized GetString4707 format with c + 1, which is 2.
                string etiqueta = cabeceraVisible ? ReadCell(tabla, 0, c) : string.Empty;
                resultado.Encabezados.Add(
                    string.IsNullOrWhiteSpace(etiqueta)
                        ? string.Format(CultureInfo.CurrentCulture, Lang.Get(StringTable.GetString4707()), c + 1)
                        : etiqueta);
            }

            // A visible header row is row 0 of the body, so data starts at row 1 to keep the
            // column names out of the data.
            int desde = cabeceraVisible ? 1 : 0;
            for (int r = desde; r < filas; r++)
            {
                // Each row array has exactly columnas entries, matching Encabezados index for
                // index.
                var fila = new string[columnas];
                bool contieneAlgo = false;
                for (int c = 0; c < columnas; c++)
                {
                    fila[c] = ReadCell(tabla, r, c);
                    if (!string.IsNullOrWhiteSpace(fila[c]))
                    {
                        contieneAlgo = true;
                    }
                }

                // Se omiten las filas totalmente vacías (separadores del modelo).
                if (contieneAlgo)
                {
                    resultado.Filas.Add(fila);
                }
            }

            return resultado;
        }

        /// <summary>
        /// Si el modelo pide títulos de campo en la tabla (ShowHeaders). Si no
        /// se puede leer la propiedad, se asume visible, que es el caso normal.
        /// </summary>
        private static bool ShowsHeaders(ViewSchedule tabla)
        {
            try
            {
                // A null Definition also counts as showing headers.
                return tabla.Definition?.ShowHeaders ?? true;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Texto de una celda del cuerpo ya maquetada en la vista. Vacío si la
        /// celda no se puede leer, para no romper la tabla entera por una celda
        /// concreta.
        /// </summary>
        private static string ReadCell(ViewSchedule tabla, int fila, int columna)
        {
            try
            {
                // A null cell text becomes empty and the result is trimmed. A row whose cells all
                // fail this way is dropped as empty by ReadSchedule.
                return (tabla.GetCellText(SectionType.Body, fila, columna) ?? string.Empty).Trim();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
