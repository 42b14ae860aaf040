/*
 * Immutable catalogue entry that pairs a key and ceiling category with a layout-building action
 * and an optional parameter adjustment.
 */
using System;
using MelmeBex.Models.CieloPlafon;

namespace Finishes
{
    // Entrada del catálogo de cielos/plafones.
    public sealed class CeilingOption
    {
        /// <summary>
        /// Arguments are stored as given, without null checks; only ajustar defaults to null.
        /// </summary>
        public CeilingOption(
            string clave,
            CategoriaCielo categoria,
            Action<CeilingLayoutBuilder> construir,
            Action<ParametrosCielo> ajustar = null)
        {
            Clave = clave;
            Categoria = categoria;
            Construir = construir;
            Ajustar = ajustar;
        }

        public string Clave { get; }

        public CategoriaCielo Categoria { get; }

        public Action<CeilingLayoutBuilder> Construir { get; }

        // Ajuste opcional de los parámetros; puede ser null.
        public Action<ParametrosCielo> Ajustar { get; }
    }
}
