/*
 * Carries one schedule as plain strings, filled by ScheduleReader.ReadSchedule: a name, an id, a
 * header list and row arrays. The two lists are fixed instances exposed only through getters.
 * Columnas and Vacia are worked out from them on each read rather than stored.
 */
using System.Collections.Generic;

namespace ViewTemplateDefaults
{
    /// <summary>
    /// Una tabla de planificación del modelo ya leída: es solo un grid de
    /// textos, sin tipos de Revit.
    /// </summary>
    public sealed class ScheduleData
    {
        /// <summary>
        /// Nombre de la vista en el modelo.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string nombre = string.Empty;

        /// <summary>
        /// Id de la vista. Cero si no se sabe.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private long idVista;

        /// <summary>
        /// Nombre visible de la vista. Cadena vacía si no hubo manera de leerlo.
        /// </summary>
        public string Nombre
        {
            get { return nombre; }
            set { nombre = value; }
        }

        /// <summary>
        /// Id de la vista en el modelo. Cero si no lo tiene.
        /// </summary>
        public long IdVista
        {
            get { return idVista; }
            set { idVista = value; }
        }

        /// <summary>
        /// Cabecera tal cual la dejó el proyecto, de izquierda a derecha.
        /// Nunca hay más de las que existan realmente.
        /// </summary>
        public List<string> Encabezados
        {
            get { return encabezados; }
        }

        /// <summary>
        /// Filas ya tabuladas y sin vacías por completo, en orden de modelo.
        /// Cada una con un valor por columna de cabecera, en ese mismo orden.
        /// </summary>
        public List<string[]> Filas
        {
            // Rows are appended by the reader. Nothing here checks an array's length against
            // Encabezados, so any other code that adds rows must keep the lengths equal.
            get { return filas; }
        }

        /// <summary>
        /// Cuántas columnas trae la tabla.
        /// </summary>
        public int Columnas
        {
            // This comes from the header count, not from the rows, because ReadSchedule makes
            // every row as wide as the header list.
            get { return Encabezados.Count; }
        }

        /// <summary>
        /// Verdadero si la tabla no trae filas ni columnas que volcar.
        /// </summary>
        public bool Vacia
        {
            // True when either dimension is missing. For example, a schedule with three headers
            // but only blank rows still reads as empty, because the reader drops those rows.
            get { return Filas.Count == 0 || Columnas == 0; }
        }

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly List<string> encabezados = new List<string>();

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly List<string[]> filas = new List<string[]>();
    }
}
