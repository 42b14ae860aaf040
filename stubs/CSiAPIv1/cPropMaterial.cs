// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CSiAPIv1
{
    /// <summary>The model's materials, by name, with their type; the mechanical values set are only accepted.</summary>
    public class cPropMaterial
    {
        internal readonly Dictionary<string, eMatType> Items = new Dictionary<string, eMatType>(StringComparer.OrdinalIgnoreCase);

        /// <summary>MatType 0 lists every material; otherwise only those of that type.</summary>
        public int GetNameList(ref int NumberNames, ref string[] MyName, eMatType MatType = 0)
        {
            MyName = Items.Where(m => MatType == 0 || m.Value == MatType).Select(m => m.Key).ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        public int SetMaterial(string Name, eMatType MatType, int Color = -1, string Notes = "", string GUID = "")
        {
            if (string.IsNullOrEmpty(Name)) return 1;
            Items[Name] = MatType;
            return 0;
        }

        public int SetWeightAndMass(string Name, int MyOption, double Value, double Temp = 0) => Existe(Name);

        public int SetMPIsotropic(string Name, double E, double U, double A, double Temp = 0) => Existe(Name);

        public int SetOSteel_1(string Name, double Fy, double Fu, double EFy, double EFu, int SSType, int SSHysType,
            double StrainAtHardening, double StrainAtMaxStress, double StrainAtRupture, double FinalSlope, double Temp = 0) => Existe(Name);

        public int SetOConcrete_1(string Name, double Fc, bool IsLightweight, double FcsFactor, int SSType, int SSHysType,
            double StrainAtFc, double StrainUltimate, double FinalSlope, double FrictionAngle = 0, double DilatationalAngle = 0, double Temp = 0) => Existe(Name);

        // Late-bound callers (003's ETABS link) pass enum values as plain numbers, as the COM host accepts.
        public int GetNameList(ref int NumberNames, ref string[] MyName, int MatType) => GetNameList(ref NumberNames, ref MyName, (eMatType)MatType);

        public int SetMaterial(string Name, int MatType) => SetMaterial(Name, (eMatType)MatType);

        private int Existe(string Name) => Name != null && Items.ContainsKey(Name) ? 0 : 1;
    }
}
