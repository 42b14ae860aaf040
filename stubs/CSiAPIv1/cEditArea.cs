// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
using System.Linq;

namespace CSiAPIv1
{
    public class cEditArea
    {
        private readonly cSapModel _model;

        internal cEditArea(cSapModel model) { _model = model; }

        /// <summary>Gives the area a new contour of existing joints, keeping its property and loads.</summary>
        public int ChangeConnectivity(string Name, int NumberPoints, ref string[] Point)
        {
            var areas = _model.AreaObj.Items;
            if (Name == null || Point == null || NumberPoints < 3 || Point.Length < NumberPoints || !areas.TryGetValue(Name, out var a)
                || Point.Take(NumberPoints).Any(p => p == null || !_model.PointObj.Items.ContainsKey(p))) return 1;
            a.Points = Point.Take(NumberPoints).ToArray();
            return 0;
        }
    }
}
