// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class FormatOptions
    {
        public FormatOptions(ForgeTypeId unitTypeId) { UnitTypeId = unitTypeId; }
        public ForgeTypeId UnitTypeId { get; }
        public double Accuracy { get; set; }
        public ForgeTypeId SymbolTypeId { get; private set; }
        public void SetSymbolTypeId(ForgeTypeId symbolTypeId) { SymbolTypeId = symbolTypeId; }
        /// <summary>Stand-in: the host's unit symbol tables are not here; no unit offers a symbol choice.</summary>
        public static bool CanHaveSymbol(ForgeTypeId unitTypeId) => false;
        public static IList<ForgeTypeId> GetValidSymbols(ForgeTypeId unitTypeId) => new List<ForgeTypeId>();
        public bool IsValidAccuracy(double accuracy) => accuracy > 0;
        public ForgeTypeId GetUnitTypeId() => UnitTypeId;
    }
}
