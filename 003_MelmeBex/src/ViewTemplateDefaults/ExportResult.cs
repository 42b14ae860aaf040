/*
 * Holds what an export reports back: whether it succeeded, how many sheets and data rows were
 * written, how many rows had an empty cell, the workbook path and a message for the user. It is a
 * plain set of properties with no rules linking them. A new instance reads as a failed export with
 * zero counts, an empty path and an empty message until the writer sets them.
 */
using System.Diagnostics;

namespace ViewTemplateDefaults
{
    /// <summary>
    /// Resultado del volcado, para mostrárselo al usuario tal cual.
    /// </summary>
    public sealed class ExportResult
    {
        /// <summary>
        /// Ruta del libro ya volcado.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string ruta = string.Empty;

        /// <summary>
        /// Mensaje para mostrarle al usuario cuando no se pudo escribir.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string mensaje = string.Empty;

        /// <summary>
        /// Verdadero si se escribió el libro completo.
        /// </summary>
        public bool Exito
        {
            // Exito starts false, so a result that is never filled in reads as a failure.
            get { return exito; }
            set { exito = value; }
        }

        /// <summary>
        /// Hojas volcadas, sin contar el índice.
        /// </summary>
        public int Hojas
        {
            // Hojas starts at zero, as do Filas and Vacias, so counts the writer never sets show
            // as zero rather than stale values.
            get { return hojas; }
            set { hojas = value; }
        }

        /// <summary>
        /// Filas de datos escritas (sin cabecera).
        /// </summary>
        public int Filas
        {
            get { return filas; }
            set { filas = value; }
        }

        /// <summary>
        /// Cuántas de esas filas salieron sin valor en alguna celda.
        /// </summary>
        public int Vacias
        {
            get { return vacias; }
            set { vacias = value; }
        }

        /// <summary>
        /// Ruta del libro ya volcado.
        /// </summary>
        public string Ruta
        {
            // Ruta starts as an empty string rather than null, as does Mensaje, so both can be
            // shown without a null check unless a caller assigns null.
            get { return ruta; }
            set { ruta = value; }
        }

        /// <summary>
        /// Mensaje para mostrarle al usuario cuando no se pudo escribir.
        /// </summary>
        public string Mensaje
        {
            get { return mensaje; }
            set { mensaje = value; }
        }

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool exito;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private int hojas;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private int filas;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private int vacias;
    }
}
