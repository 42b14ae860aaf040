/*
 * Masonry totals: wall areas by kind, bricks and mortar, with breakdowns by brick type and by level.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados
{
    public class ResumenAlbanileriaDto
    {
        public double AreaTotal { get; set; }
        public double AreaMurosPortantes { get; set; }
        public double AreaTabiques { get; set; }
        public int CantidadLadrillosTotal { get; set; }
        public double VolumenMorteroTotal { get; set; }
        public int CantidadMuros { get; set; }
        public Dictionary<string, double> AreaPorTipoLadrillo { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, int> LadrillosPorTipo { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, double> AreaPorNivel { get; set; } = new Dictionary<string, double>();
    }
}
