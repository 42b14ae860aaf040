// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Structure
{
    public class RebarBarType : ElementType
    {
        public double BarModelDiameter { get; set; }
        public double BarNominalDiameter { get; set; }
        /// <summary>The older API's name for the nominal diameter.</summary>
        public double BarDiameter { get => BarNominalDiameter; set => BarNominalDiameter = value; }
        public double StandardBendDiameter { get; set; }
        public double StandardHookBendDiameter { get; set; }
        public double StirrupTieBendDiameter { get; set; }
        public static RebarBarType Create(Document doc) => doc.Add(new RebarBarType());
    }
}
