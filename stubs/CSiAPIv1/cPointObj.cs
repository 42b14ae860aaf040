// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CSiAPIv1
{
    /// <summary>The model's joints in memory, by name; coordinates are taken as given (no coordinate systems).</summary>
    public class cPointObj
    {
        internal sealed class Punto
        {
            public string Name = string.Empty;
            public double X, Y, Z;
            public bool[] Restraint = new bool[6];
            public string Constraint = string.Empty;
        }

        /// <summary>Two joints closer than this on every axis are merged.</summary>
        private const double MergeTolerance = 1e-4;

        internal readonly Catalogo<Punto> Items = new Catalogo<Punto>();

        internal void Clear() => Items.Clear();

        /// <summary>The joint at these coordinates, or a new one when none is there (or MergeOff).</summary>
        internal string At(double x, double y, double z, string userName = "", bool mergeOff = false)
        {
            if (!mergeOff)
            {
                var hay = Items.Values.FirstOrDefault(p => Math.Abs(p.X - x) <= MergeTolerance && Math.Abs(p.Y - y) <= MergeTolerance && Math.Abs(p.Z - z) <= MergeTolerance);
                if (hay != null) return hay.Name;
            }
            string name = Items.Nombre(userName);
            Items[name] = new Punto { Name = name, X = x, Y = y, Z = z };
            return name;
        }

        /// <summary>
        /// CSys and MergeNumber are ignored here: any joint within a fixed 1e-4 on each axis is
        /// merged, while the host merges only joints that share a merge number.
        /// </summary>
        public int AddCartesian(double x, double y, double z, ref string Name, string UserName = "", string CSys = "Global", bool MergeOff = false, int MergeNumber = 0)
        {
            Name = At(x, y, z, UserName, MergeOff);
            return 0;
        }

        public int GetCoordCartesian(string Name, ref double x, ref double y, ref double z, string CSys = "Global")
        {
            if (Name == null || !Items.TryGetValue(Name, out var p)) return 1;
            x = p.X; y = p.Y; z = p.Z;
            return 0;
        }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            MyName = Items.Keys.ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        public int GetRestraint(string Name, ref bool[] Value)
        {
            if (Name == null || !Items.TryGetValue(Name, out var p)) return 1;
            Value = (bool[])p.Restraint.Clone();
            return 0;
        }

        public int SetRestraint(string Name, ref bool[] Value, eItemType ItemType = eItemType.Objects)
        {
            if (Name == null || Value == null || Value.Length < 6 || !Items.TryGetValue(Name, out var p)) return 1;
            p.Restraint = Value.Take(6).ToArray();
            return 0;
        }

        /// <summary>
        /// Replace and ItemType are ignored, so a joint keeps one constraint here, where the host
        /// with Replace false adds to its constraints.
        /// </summary>
        public int SetConstraint(string Name, ref string ConstraintName, eItemType ItemType = eItemType.Objects, bool Replace = true)
        {
            if (Name == null || !Items.TryGetValue(Name, out var p)) return 1;
            p.Constraint = ConstraintName ?? string.Empty;
            return 0;
        }
    }
}
