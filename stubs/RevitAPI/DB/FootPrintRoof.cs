// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>A roof by footprint; the stand-in keeps each edge's slope data by the edge's model curve.</summary>
    public class FootPrintRoof : RoofBase
    {
        /// <summary>
        /// Slope data for each edge sits in a set and dictionaries keyed by model curve, each set
        /// on its own. An edge never set reads as not defining slope, with angle, offset and
        /// overhang 0.
        /// </summary>
        public System.Collections.Generic.List<ModelCurveArray> Profiles { get; } = new System.Collections.Generic.List<ModelCurveArray>();
        public System.Collections.Generic.HashSet<ModelCurve> SlopeEdges { get; } = new System.Collections.Generic.HashSet<ModelCurve>();
        public System.Collections.Generic.Dictionary<ModelCurve, double> Slopes { get; } = new System.Collections.Generic.Dictionary<ModelCurve, double>();
        public System.Collections.Generic.Dictionary<ModelCurve, double> Offsets { get; } = new System.Collections.Generic.Dictionary<ModelCurve, double>();
        public System.Collections.Generic.Dictionary<ModelCurve, double> Overhangs { get; } = new System.Collections.Generic.Dictionary<ModelCurve, double>();
        public System.Collections.Generic.IList<ModelCurveArray> GetProfiles() => Profiles;
        public bool get_DefinesSlope(ModelCurve modelCurve) => SlopeEdges.Contains(modelCurve);
        public double get_SlopeAngle(ModelCurve modelCurve) => Slopes.TryGetValue(modelCurve, out var v) ? v : 0;
        public double get_Offset(ModelCurve modelCurve) => Offsets.TryGetValue(modelCurve, out var v) ? v : 0;
        public double get_Overhang(ModelCurve modelCurve) => Overhangs.TryGetValue(modelCurve, out var v) ? v : 0;
        public void set_DefinesSlope(ModelCurve modelCurve, bool value) { if (value) SlopeEdges.Add(modelCurve); else SlopeEdges.Remove(modelCurve); }
        public void set_SlopeAngle(ModelCurve modelCurve, double value) => Slopes[modelCurve] = value;
        public void set_Offset(ModelCurve modelCurve, double value) => Offsets[modelCurve] = value;
        public void set_Overhang(ModelCurve modelCurve, double value) => Overhangs[modelCurve] = value;
    }
}
