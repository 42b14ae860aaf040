// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
using System.Collections.Generic;

namespace CSiAPIv1
{
    public class cSelect
    {
        /// <summary>Object types GetSelected reports: 2 a frame, 5 an area.</summary>
        private const int Frame = 2, Area = 5;

        private readonly cSapModel _model;

        internal cSelect(cSapModel model) { _model = model; }

        public int ClearSelection()
        {
            foreach (var b in _model.FrameObj.Items.Values) b.Selected = false;
            foreach (var a in _model.AreaObj.Items.Values) a.Selected = false;
            return 0;
        }

        /// <summary>
        /// Only frames and areas are reported here, while the CSi API also reports selected points,
        /// links and other object types.
        /// </summary>
        public int GetSelected(ref int NumberItems, ref int[] ObjectType, ref string[] ObjectName)
        {
            var tipos = new List<int>();
            var nombres = new List<string>();
            foreach (var b in _model.FrameObj.Items.Values) if (b.Selected) { tipos.Add(Frame); nombres.Add(b.Name); }
            foreach (var a in _model.AreaObj.Items.Values) if (a.Selected) { tipos.Add(Area); nombres.Add(a.Name); }
            ObjectType = tipos.ToArray();
            ObjectName = nombres.ToArray();
            NumberItems = ObjectName.Length;
            return 0;
        }
    }
}
