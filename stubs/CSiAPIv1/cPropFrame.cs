// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CSiAPIv1
{
    /// <summary>The model's frame sections, by name and material. No section catalogues ship with the stand-in.</summary>
    public class cPropFrame
    {
        internal readonly Dictionary<string, string> Items = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            MyName = Items.Keys.ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        /// <summary>Catalogue files are the host's: nothing can be imported here.</summary>
        public int ImportProp(string Name, string MatProp, string FileName, string PropName, int Color = -1, string Notes = "", string GUID = "") => 1;

        public int SetRectangle(string Name, string MatProp, double T3, double T2, int Color = -1, string Notes = "", string GUID = "")
        {
            if (string.IsNullOrEmpty(Name) || T3 <= 0 || T2 <= 0) return 1;
            Items[Name] = MatProp ?? string.Empty;
            return 0;
        }
    }
}
