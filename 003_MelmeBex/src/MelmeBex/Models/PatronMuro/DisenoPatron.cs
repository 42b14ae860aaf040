/*
 * Pairs a fixed key with a recipe. Each Crear call builds a new PatronMuroConfig and runs the
 * stored action on it, so every call returns a separate configuration that can be changed without
 * affecting later calls.
 */
using System;

namespace MelmeBex.Models.PatronMuro
{
    /// <summary>Un patrón de despiece listo para añadir a la vista. No es la configuración: es la
    /// receta.</summary>
    public sealed class DisenoPatron
    {
        private readonly Action<PatronMuroConfig> _ajustar;

        public DisenoPatron(string clave, Action<PatronMuroConfig> ajustar)
        {
            Clave = clave;
            _ajustar = ajustar;
        }

        /// <summary>Estable: identifica el diseño.</summary>
        public string Clave { get; }

        public PatronMuroConfig Crear()
        {
            var patron = new PatronMuroConfig();
            _ajustar(patron);
            return patron;
        }
    }
}
