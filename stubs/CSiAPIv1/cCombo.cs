// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
using System;

namespace CSiAPIv1
{
    /// <summary>Load combinations: the stand-in model has none.</summary>
    public class cCombo
    {
        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            MyName = Array.Empty<string>();
            NumberNames = 0;
            return 0;
        }
    }
}
