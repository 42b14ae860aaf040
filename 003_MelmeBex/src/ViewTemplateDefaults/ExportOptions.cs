/*
 * Carries the export choices set before writing a workbook. There are six on/off switches (tab
 * colors, an index sheet, a frozen header row, autofilter, column fitting and opening the file
 * afterwards) and a project code. Every switch starts as true and the project code as an empty
 * string, so a caller that changes nothing gets every feature on and no code. The setters accept
 * any value without checks.
 */
namespace ViewTemplateDefaults
{
    /// <summary>
    /// Parámetros que el usuario fija en la herramienta antes de volcar.
    /// </summary>
    public sealed class ExportOptions
    {
        /// <summary>
        /// Defaults live in the field initializers, so every new instance starts with all switches
        /// on, whichever constructor path creates it.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool colorPorHoja = true;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool hojaIndice = true;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool congelarEncabezado = true;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool autoFiltro = true;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool ajustarColumnas = true;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool abrirAlTerminar = true;

        /// <summary>
        /// The project code starts empty rather than null, so reading Proyecto without setting it
        /// gives an empty string.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string proyecto = string.Empty;

        /// <summary>
        /// Color de pestaña por cada grupo de elementos (categoría).
        /// </summary>
        public bool ColorPorHoja
        {
            get { return colorPorHoja; }
            set { colorPorHoja = value; }
        }

        /// <summary>
        /// Hoja inicial con el recuento.
        /// </summary>
        public bool HojaIndice
        {
            get { return hojaIndice; }
            set { hojaIndice = value; }
        }

        /// <summary>
        /// Congela la fila de cabecera en cada hoja.
        /// </summary>
        public bool CongelarEncabezado
        {
            get { return congelarEncabezado; }
            set { congelarEncabezado = value; }
        }

        /// <summary>
        /// Activa el filtro automático en la tabla.
        /// </summary>
        public bool AutoFiltro
        {
            get { return autoFiltro; }
            set { autoFiltro = value; }
        }

        /// <summary>
        /// Ajusta el ancho de las columnas al contenido.
        /// </summary>
        public bool AjustarColumnas
        {
            get { return ajustarColumnas; }
            set { ajustarColumnas = value; }
        }

        /// <summary>
        /// Abre el libro al terminar.
        /// </summary>
        public bool AbrirAlTerminar
        {
            get { return abrirAlTerminar; }
            set { abrirAlTerminar = value; }
        }

        /// <summary>
        /// Código de proyecto del documento, o vacío.
        /// </summary>
        public string Proyecto
        {
            // The setter does not reject null; assigning null makes the getter return null
            // afterwards.
            get { return proyecto; }
            set { proyecto = value; }
        }
    }
}
