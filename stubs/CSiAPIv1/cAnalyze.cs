// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
using System.Linq;

namespace CSiAPIv1
{
    /// <summary>Analysis is the host's work: nothing is analysed here and every case stays not run.</summary>
    public class cAnalyze
    {
        /// <summary>Status the host reports for a case that has not been run.</summary>
        private const int NotRun = 1;

        private readonly cSapModel _model;

        internal cAnalyze(cSapModel model) { _model = model; }

        public int RunAnalysis() => 1;

        public int GetCaseStatus(ref int NumberItems, ref string[] CaseName, ref int[] Status)
        {
            CaseName = _model.LoadPatterns.Cases.ToArray();
            NumberItems = CaseName.Length;
            Status = Enumerable.Repeat(NotRun, NumberItems).ToArray();
            return 0;
        }
    }
}
