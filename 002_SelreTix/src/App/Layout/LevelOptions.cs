/*
 * Holds mutable level options for room collection: a level name that defaults to a string-table
 * value, two flags and an integer.
 */
using App.Text;

namespace App.Layout
{
    /// <summary>Opciones de nivel para la recolección de ambientes.</summary>
    public sealed class LevelOptions
    {
        public string Nivel { get; set; } = StringTable.GetString56();
        public bool SinAnfitrion { get; set; }
        public bool OtroNivel { get; set; }
        public int FueraDelAmbiente { get; set; }
    }
}
