// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
namespace CSiAPIv1
{
    public class cEditFrame
    {
        private readonly cSapModel _model;

        internal cEditFrame(cSapModel model) { _model = model; }

        /// <summary>Hangs the frame from two existing joints, keeping its section and loads.</summary>
        public int ChangeConnectivity(string Name, string Point1, string Point2)
        {
            var frames = _model.FrameObj.Items;
            var points = _model.PointObj.Items;
            if (Name == null || Point1 == null || Point2 == null || !frames.TryGetValue(Name, out var b)
                || !points.ContainsKey(Point1) || !points.ContainsKey(Point2)) return 1;
            b.Point1 = Point1;
            b.Point2 = Point2;
            return 0;
        }
    }
}
