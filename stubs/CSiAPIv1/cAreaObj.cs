// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CSiAPIv1
{
    /// <summary>The model's areas (slabs, walls) in memory, by name: their joints, property, diaphragm and loads.</summary>
    public class cAreaObj
    {
        internal sealed class Area
        {
            public string Name = string.Empty;
            public string[] Points = Array.Empty<string>();
            public string Property = string.Empty;
            public string Diaphragm = "None";
            public bool Selected;
            /// <summary>Uniform loads: pattern and value.</summary>
            public List<(string Pattern, double Value)> Loads = new List<(string, double)>();
        }

        private readonly cSapModel _model;
        internal readonly Catalogo<Area> Items = new Catalogo<Area>();

        internal cAreaObj(cSapModel model) { _model = model; }

        internal void Clear() => Items.Clear();

        /// <summary>
        /// CSys is ignored in this stub, whereas the host reads the coordinates in that coordinate
        /// system.
        /// </summary>
        public int AddByCoord(int NumberPoints, ref double[] x, ref double[] y, ref double[] z, ref string Name, string PropName = "Default", string UserName = "", string CSys = "Global")
        {
            if (!_model.Open || NumberPoints < 3 || x == null || y == null || z == null) return 1;
            var a = new Area
            {
                Name = Items.Nombre(UserName),
                Property = PropName ?? string.Empty
            };
            a.Points = new string[NumberPoints];
            for (int i = 0; i < NumberPoints; i++) a.Points[i] = _model.PointObj.At(x[i], y[i], z[i]);
            Items[a.Name] = a;
            Name = a.Name;
            return 0;
        }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            MyName = Items.Keys.ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        public int GetPoints(string Name, ref int NumberPoints, ref string[] Point)
        {
            if (Name == null || !Items.TryGetValue(Name, out var a)) return 1;
            Point = (string[])a.Points.Clone();
            NumberPoints = Point.Length;
            return 0;
        }

        public int SetProperty(string Name, string PropName)
        {
            if (Name == null || !Items.TryGetValue(Name, out var a)) return 1;
            a.Property = PropName ?? string.Empty;
            return 0;
        }

        public int GetDiaphragm(string Name, ref string DiaphragmName)
        {
            if (Name == null || !Items.TryGetValue(Name, out var a)) return 1;
            DiaphragmName = a.Diaphragm;
            return 0;
        }

        public int SetDiaphragm(string Name, string DiaphragmName)
        {
            if (Name == null || !Items.TryGetValue(Name, out var a)) return 1;
            a.Diaphragm = DiaphragmName ?? "None";
            return 0;
        }

        /// <summary>
        /// ItemType is ignored here, so Name is always an area; given Group, the host selects that
        /// group's objects instead.
        /// </summary>
        public int SetSelected(string Name, bool Selected, eItemType ItemType = eItemType.Objects)
        {
            if (Name == null || !Items.TryGetValue(Name, out var a)) return 1;
            a.Selected = Selected;
            return 0;
        }

        public int Delete(string Name)
        {
            return Name != null && Items.Remove(Name) ? 0 : 1;
        }

        /// <summary>
        /// Dir and CSys are ignored in this stub: only the pattern and value are kept, while the
        /// host applies the load in that direction.
        /// </summary>
        public int SetLoadUniform(string Name, string LoadPat, double Value, int Dir, bool Replace = true, string CSys = "Global")
        {
            if (Name == null || !Items.TryGetValue(Name, out var a)) return 1;
            if (Replace) a.Loads.RemoveAll(c => string.Equals(c.Pattern, LoadPat, StringComparison.OrdinalIgnoreCase));
            a.Loads.Add((LoadPat, Value));
            return 0;
        }
    }
}
