/*
 * Which element of a joined pair cuts the other. Auto follows the usual structural order:
 * columns cut framing, framing cuts floors, floors cut walls; between equals the first one cuts.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    public sealed class JoinRules
    {
        private readonly List<BuiltInCategory> _orden;

        private JoinRules(List<BuiltInCategory> orden) { _orden = orden; }

        public static JoinRules Auto() => new JoinRules(new List<BuiltInCategory>
        {
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Walls,
        });

        /// <summary>True when <paramref name="b"/> ranks above <paramref name="a"/> and so must cut it.</summary>
        public bool DebeCortar(Element b, Element a) => Rango(b) < Rango(a);

        private int Rango(Element e)
        {
            var id = e?.Category?.Id;
            if (id == null) return _orden.Count;
            int i = _orden.FindIndex(c => id.IntegerValue == (int)c);
            return i < 0 ? _orden.Count : i;
        }
    }
}
