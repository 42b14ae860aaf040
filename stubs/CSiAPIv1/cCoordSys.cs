// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
using System.Collections.Generic;

namespace CSiAPIv1
{
    public class cCoordSys
    {
        internal List<string> Names { get; } = new List<string>();

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            MyName = Names.ToArray();
            NumberNames = MyName.Length;
            return 0;
        }
    }
}
