using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Costos
{
    /// <summary>
    /// Representa un título o capítulo en el presupuesto
    /// </summary>
    public class Titulo
    {
        /// <summary>
        /// ID único del título
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Código del título
        /// </summary>
        public string Codigo { get; set; } = "";

        /// <summary>
        /// Descripción del título
        /// </summary>
        public string Descripcion { get; set; } = "";

        /// <summary>
        /// Orden del título en el presupuesto
        /// </summary>
        public int Orden { get; set; }

        /// <summary>
        /// Partidas de este título
        /// </summary>
        public List<Partida> Partidas { get; set; } = new List<Partida>();

        /// <summary>
        /// Subtítulos anidados
        /// </summary>
        public List<Titulo> SubTitulos { get; set; } = new List<Titulo>();

        /// <summary>
        /// Subtotal del título (suma de partidas + subtítulos)
        /// </summary>
        public decimal Subtotal => 
            Partidas.Sum(p => p.Total) + 
            SubTitulos.Sum(s => s.Subtotal);
    }
}
