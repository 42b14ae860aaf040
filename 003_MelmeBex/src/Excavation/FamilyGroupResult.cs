using System.Collections.Generic;

namespace Excavation
{
    /// <summary>Familias vacías armadas para un lote de sólidos y cuántos sólidos no se pudieron agrupar.</summary>
    public sealed class FamilyGroupResult
    {
        public List<VoidFamilyData> Familias { get; } = new List<VoidFamilyData>();
        public int Rechazados { get; set; }
    }
}
