using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Excavation
{
    /// <summary>Familia vacía creada para cortar el terreno: su tipo, la instancia colocada y los sólidos que agrupa.</summary>
    public sealed class VoidFamilyData
    {
        public FamilySymbol Simbolo { get; set; } = null!;
        public FamilyInstance? Instancia { get; set; }
        public List<Solid> Originales { get; } = new List<Solid>();
    }
}
