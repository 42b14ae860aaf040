using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelmeBex.Helpers.EncofraModelado
{
    /// <summary>
    /// "Qué hay en el modelo": lo que la pestaña muestra agrupado y lo que los TRES actos —
    /// recargar, enviar a cuantificación, borrar— itera.
    /// </summary>
    ///
    /// <remarks>
    /// POJO PURO, cero dependencia de interfaz.
    ///
    /// <para>Se recorre por el PARÁMETRO, no por el nombre ni por la familia — y no es gusto:
    /// las piezas NO son de una familia uniforme (mesa de apuntalamiento, blister, poyo,
    /// encofrado de losa) y alguna vez lo serán de tipos de los del usuario. Lo distingue
    /// únicamente la marca.</para>
    /// </remarks>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1819")]
    public sealed class EncofraInventario
    {
        /// <summary>Todas las piezas del encofrado, en el orden en que se han recorrido.</summary>
        public List<Element> Piezas { get; } = new List<Element>();

        /// <summary>m² de contacto agrupados por categoría.</summary>
        public Dictionary<Models.EncofraModelado.EncofraCategoria, double> AreaPorCategoria { get; }
            = new Dictionary<Models.EncofraModelado.EncofraCategoria, double>();

        /// <summary>Área total de encofrado, en m².</summary>
        public double AreaTotalM2 => AreaPorCategoria.Values.Sum();

        /// <summary>Número de piezas.</summary>
        public int Total => Piezas.Count;
    }
}
