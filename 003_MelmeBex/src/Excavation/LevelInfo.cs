/*
 * A level as the live link names it: its name and its elevation in feet.
 */
namespace Excavation
{
    public sealed class LevelInfo
    {
        public string Nombre { get; set; } = "";
        public double CotaPies { get; set; }
    }
}
