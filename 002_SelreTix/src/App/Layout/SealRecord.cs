/*
 * Records a seal depth for one element; it is measurable at the Recorrido or SolidoAccesorio level
 * and approximate only at SolidoAccesorio.
 */
using App.Text;

namespace App.Layout
{
    public sealed class SealRecord
    {
        public ObstacleLevel Nivel { get; set; } = ObstacleLevel.Ninguna;
        public double SelloM { get; set; }

        public bool Medible => Nivel == ObstacleLevel.Recorrido || Nivel == ObstacleLevel.SolidoAccesorio;
        public bool Aproximada => Nivel == ObstacleLevel.SolidoAccesorio;
        public string Elemento { get; set; } = StringTable.GetString56();
    }
}
