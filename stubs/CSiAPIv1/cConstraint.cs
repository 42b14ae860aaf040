// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
using System;
using System.Collections.Generic;

namespace CSiAPIv1
{
    /// <summary>The model's joint constraints; only diaphragm constraints are kept, with their axis.</summary>
    public class cConstraint
    {
        internal readonly Dictionary<string, eConstraintAxis> Diaphragms = new Dictionary<string, eConstraintAxis>(StringComparer.OrdinalIgnoreCase);

        public int SetDiaphragm(string Name, eConstraintAxis Axis = eConstraintAxis.Z, string CSys = "Global")
        {
            if (string.IsNullOrEmpty(Name)) return 1;
            Diaphragms[Name] = Axis;
            return 0;
        }

        // Late-bound callers (003's ETABS link) pass enum values as plain numbers, as the COM host accepts.
        public int SetDiaphragm(string Name, int Axis, string CSys = "Global") => SetDiaphragm(Name, (eConstraintAxis)Axis, CSys);
    }
}
