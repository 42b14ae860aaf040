// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
namespace CSiAPIv1
{
    /// <summary>Which cases and combinations the results report; accepted and forgotten (there are no results here).</summary>
    public class cAnalysisResultsSetup
    {
        public int DeselectAllCasesAndCombosForOutput() => 0;

        public int SetCaseSelectedForOutput(string Name, bool Selected = true) => 0;

        public int SetComboSelectedForOutput(string Name, bool Selected = true) => 0;
    }
}
