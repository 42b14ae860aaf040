// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CSiAPIv1
{
    /// <summary>The model's area sections (shells, slabs, walls), by name, with their thickness.</summary>
    public class cPropArea
    {
        internal readonly Dictionary<string, double> Items = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        public int GetNameList(ref int NumberNames, ref string[] MyName, int PropType = 0)
        {
            MyName = Items.Keys.ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        public int SetShell_1(string Name, int ShellType, bool IncludeDrillingDOF, string MatProp, double MatAng, double Thickness, double Bending,
            int Color = -1, string Notes = "", string GUID = "") => Poner(Name, Thickness);

        public int SetWall(string Name, eWallPropType WallPropType, eShellType ShellType, string MatProp, double Thickness,
            int color = -1, string notes = "", string GUID = "") => Poner(Name, Thickness);

        public int SetSlab(string Name, eSlabType SlabType, eShellType ShellType, string MatProp, double Thickness,
            int color = -1, string notes = "", string GUID = "") => Poner(Name, Thickness);

        // Late-bound callers (003's ETABS link) pass enum values as plain numbers, as the COM host accepts.
        public int SetWall(string Name, int WallPropType, int ShellType, string MatProp, double Thickness)
            => SetWall(Name, (eWallPropType)WallPropType, (eShellType)ShellType, MatProp, Thickness);

        public int SetSlab(string Name, int SlabType, int ShellType, string MatProp, double Thickness)
            => SetSlab(Name, (eSlabType)SlabType, (eShellType)ShellType, MatProp, Thickness);

        private int Poner(string Name, double Thickness)
        {
            if (string.IsNullOrEmpty(Name) || Thickness <= 0) return 1;
            Items[Name] = Thickness;
            return 0;
        }
    }
}
