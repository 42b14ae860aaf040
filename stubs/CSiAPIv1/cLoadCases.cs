// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
using System.Linq;

namespace CSiAPIv1
{
    /// <summary>The model's load cases: one per load pattern added with its analysis case.</summary>
    public class cLoadCases
    {
        private readonly cSapModel _model;

        internal cLoadCases(cSapModel model) { _model = model; }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            MyName = _model.LoadPatterns.Cases.ToArray();
            NumberNames = MyName.Length;
            return 0;
        }
    }
}
