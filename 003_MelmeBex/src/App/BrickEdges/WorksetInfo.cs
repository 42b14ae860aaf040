/*
 * Declares two mutable data records with no behaviour. WorksetInfo's two strings start empty
 * rather than null, and all five ParameterMoveResult counters start at zero.
 */
namespace App.BrickEdges
{
    public sealed class WorksetInfo
    {
        public int      Id        { get; set; }
        public string   Nombre    { get; set; } = string.Empty;
        public int      Elementos { get; set; }
        public bool     Activo    { get; set; }
        public bool     Abierto   { get; set; }
        public string   Propietario { get; set; } = string.Empty;
    }

    public sealed class ParameterMoveResult
    {
        public int Movidos        { get; set; }
        public int SinParametro   { get; set; }
        public int SoloLectura    { get; set; }
        public int YaEstaban      { get; set; }
        public int Fallidos       { get; set; }
    }
}
