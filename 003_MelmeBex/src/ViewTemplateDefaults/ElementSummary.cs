/*
 * Holds the outcome of ReportBuilder.Analyze: the normalized records, two per-person counts and
 * the number of records without an owner. The lists are created once and exposed only through
 * getters, so callers fill them with Add or AddRange instead of replacing them. Only
 * SinPropietario can be assigned.
 */
using System.Collections.Generic;

namespace ViewTemplateDefaults
{
    /// <summary>
    /// Resultados del análisis, ya preparados para que la interfaz solo pinte.
    /// </summary>
    public sealed class ElementSummary
    {
        /// <summary>
        /// Muestra aplicada: los elementos ya normalizados (sin nulos).
        /// </summary>
        public List<ProjectRecord> Elementos
        {
            get { return elementos; }
        }

        /// <summary>
        /// Elementos agrupados por quién los generó.
        /// </summary>
        public List<Occupancy> PorCreador
        {
            get { return porCreador; }
        }

        /// <summary>
        /// Elementos agrupados por quién hizo el último cambio.
        /// </summary>
        public List<Occupancy> PorUltimoCambio
        {
            get { return porUltimoCambio; }
        }

        /// <summary>
        /// Cuántos elementos de la muestra no tienen propietario real.
        /// </summary>
        public int SinPropietario
        {
            get { return sinPropietario; }
            set { sinPropietario = value; }
        }

        /// <summary>
        /// These readonly fields keep the same list for the object's lifetime. Analyze adds to
        /// Elementos before building both breakdowns from it, so the three lists describe the same
        /// sample.
        /// </summary>
        private readonly List<ProjectRecord> elementos = new List<ProjectRecord>();
        private readonly List<Occupancy> porCreador = new List<Occupancy>();
        private readonly List<Occupancy> porUltimoCambio = new List<Occupancy>();
        private int sinPropietario;
    }
}
