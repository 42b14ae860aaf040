// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CSiAPIv1
{
    /// <summary>The model's named diaphragms (area diaphragms), with their semi-rigid flag.</summary>
    public class cDiaphragm
    {
        internal readonly Dictionary<string, bool> Items = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            MyName = Items.Keys.ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        public int SetDiaphragm(string Name, bool SemiRigid)
        {
            if (string.IsNullOrEmpty(Name)) return 1;
            Items[Name] = SemiRigid;
            return 0;
        }
    }
}
