/*
 * Holds quantities measured from the model as fragments tagged with a key and a level. CantidadDe
 * sums every fragment with an exactly matching key, keeping only the listed levels when a
 * non-empty collection is passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Contratos
{
    /// <summary>
    /// Una medición del modelo BIM, en unidades canónicas internas (métrico):
    /// un fragmento de cantidad extraída del modelo Revit.
    /// </summary>
    public sealed class PartidaMedida
    {
        /// <summary>Clave canónica de partida.</summary>
        public string Key { get; set; } = "";

        /// <summary>Nombre de nivel del elemento; vacío si no aplica.</summary>
        public string Nivel { get; set; } = "";

        /// <summary>Cantidad en unidad canónica (m³/m²/kg/m): la unidad de la partida.</summary>
        public double Cantidad { get; set; }

        /// <summary>Cuantos elementos Revit contribuyeron.</summary>
        public int Elementos { get; set; }
    }

    /// <summary>
    /// Medición del modelo BIM (métrico canónico): cantidades por clave de partida,
    /// sumadas sobre los elementos del modelo Revit que aportan a esa clave y
    /// agrupadas por nivel.
    /// </summary>
    public sealed class ContratoModelData
    {
        /// <summary>Suma la cantidad de la clave dada en los niveles indicados (todos si no se especifican).</summary>
        public double CantidadDe(string key, System.Collections.Generic.ICollection<string> niveles = null)
            => Partidas.Where(p => p.Key == key
                && (niveles == null || niveles.Count == 0 || niveles.Contains(p.Nivel)))
                .Sum(p => p.Cantidad);

        /// <summary>Niveles distintos que aportaron cantidad.</summary>
        public List<string> Niveles { get; set; } = new List<string>();

        /// <summary>
        /// Several fragments may share a key and level, and CantidadDe adds them all. For
        /// concreto_losas at 3.2 and 1.8 on "Nivel 1" plus 4.0 on "Nivel 2", filtering by {"Nivel
        /// 1"} gives 5.0, and a null or empty filter gives 9.0. Niveles is not derived from this
        /// list here.
        /// </summary>
        public List<PartidaMedida> Partidas { get; set; } = new List<PartidaMedida>();

        /// <summary>
        /// Defaults to the local time at which the object is constructed.
        /// </summary>
        public DateTime FechaExtraccion { get; set; } = DateTime.Now;

        public string ArchivoModelo { get; set; } = "";
    }
}
