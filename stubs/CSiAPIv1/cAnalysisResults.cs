// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
using System;

namespace CSiAPIv1
{
    /// <summary>Analysis results are the host's work: every query succeeds with no rows.</summary>
    public class cAnalysisResults
    {
        public cAnalysisResultsSetup Setup { get; } = new cAnalysisResultsSetup();

        /// <summary>
        /// This stub returns 0 with zero rows and empty arrays whatever Setup selects, and
        /// BaseReact also gives 0, 0, 0 as the reaction point. The CSi API fills these arrays with
        /// results for the analysed cases selected in Setup.
        /// </summary>
        public int StoryDrifts(ref int NumberResults, ref string[] Story, ref string[] LoadCase, ref string[] StepType, ref double[] StepNum,
            ref string[] Direction, ref double[] Drift, ref string[] Label, ref double[] Displacement)
        {
            NumberResults = 0;
            Story = LoadCase = StepType = Direction = Label = Array.Empty<string>();
            StepNum = Drift = Displacement = Array.Empty<double>();
            return 0;
        }

        public int BaseReact(ref int NumberResults, ref string[] LoadCase, ref string[] StepType, ref double[] StepNum,
            ref double[] Fx, ref double[] Fy, ref double[] Fz, ref double[] Mx, ref double[] My, ref double[] Mz,
            ref double gx, ref double gy, ref double gz)
        {
            NumberResults = 0;
            LoadCase = StepType = Array.Empty<string>();
            StepNum = Fx = Fy = Fz = Mx = My = Mz = Array.Empty<double>();
            gx = gy = gz = 0;
            return 0;
        }

        public int FrameForce(string Name, eItemType ItemTypeElm, ref int NumberResults, ref string[] Obj, ref double[] ObjSta,
            ref string[] Elm, ref double[] ElmSta, ref string[] LoadCase, ref string[] StepType, ref double[] StepNum,
            ref double[] P, ref double[] V2, ref double[] V3, ref double[] T, ref double[] M2, ref double[] M3)
        {
            NumberResults = 0;
            Obj = Elm = LoadCase = StepType = Array.Empty<string>();
            ObjSta = ElmSta = StepNum = P = V2 = V3 = T = M2 = M3 = Array.Empty<double>();
            return 0;
        }

        public int StoryForces(ref int NumberResults, ref string[] StoryName, ref string[] LoadCase, ref string[] StepType, ref double[] StepNum,
            ref string[] Location, ref double[] P, ref double[] VX, ref double[] VY, ref double[] T, ref double[] MX, ref double[] MY)
        {
            NumberResults = 0;
            StoryName = LoadCase = StepType = Location = Array.Empty<string>();
            StepNum = P = VX = VY = T = MX = MY = Array.Empty<double>();
            return 0;
        }
    }
}
