using Addin.BrickPlacement;
using Autodesk.Revit.DB;

namespace Excavation
{
    /// <summary>Sólido de zanja construido para una plataforma y uno de sus contornos.</summary>
    public sealed class ExcavationSolid
    {
        public Platform Zanja { get; set; } = null!;
        public Polygon2D Contorno { get; set; } = null!;
        public Solid Solido { get; set; } = null!;
        public string Nombre { get; set; } = string.Empty;
    }
}
