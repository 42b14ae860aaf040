// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CSiAPIv1
{
    /// <summary>The model's load patterns, by name, with their type.</summary>
    public class cLoadPatterns
    {
        internal readonly Dictionary<string, eLoadPatternType> Items = new Dictionary<string, eLoadPatternType>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The analysis cases added with their patterns.</summary>
        internal readonly List<string> Cases = new List<string>();

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            MyName = Items.Keys.ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        public int Add(string Name, eLoadPatternType MyType, double SelfWTMultiplier = 0, bool AddAnalysisCase = true)
        {
            if (string.IsNullOrEmpty(Name) || Items.ContainsKey(Name)) return 1;
            Items[Name] = MyType;
            if (AddAnalysisCase) Cases.Add(Name);
            return 0;
        }

        // Late-bound callers (003's ETABS link) pass enum values as plain numbers, as the COM host accepts.
        public int Add(string Name, int MyType, double SelfWTMultiplier = 0, bool AddAnalysisCase = true)
            => Add(Name, (eLoadPatternType)MyType, SelfWTMultiplier, AddAnalysisCase);
    }
}
