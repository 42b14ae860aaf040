// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CSiAPIv1
{
    /// <summary>The model's frames in memory, by name: two joints, a section, a local-axis angle and loads.</summary>
    public class cFrameObj
    {
        internal sealed class Barra
        {
            public string Name = string.Empty;
            public string Point1 = string.Empty, Point2 = string.Empty;
            public string Section = string.Empty;
            public double Angle;
            public bool Selected;
            /// <summary>Distributed loads: pattern, from, to (relative), value.</summary>
            public List<(string Pattern, double Dist1, double Dist2, double Value)> Loads = new List<(string, double, double, double)>();
        }

        private readonly cSapModel _model;
        internal readonly Catalogo<Barra> Items = new Catalogo<Barra>();

        internal cFrameObj(cSapModel model) { _model = model; }

        internal void Clear() => Items.Clear();

        public int AddByCoord(double xi, double yi, double zi, double xj, double yj, double zj, ref string Name, string PropName = "Default", string UserName = "", string CSys = "Global")
        {
            if (!_model.Open) return 1;
            var b = new Barra
            {
                Name = Items.Nombre(UserName),
                Point1 = _model.PointObj.At(xi, yi, zi),
                Point2 = _model.PointObj.At(xj, yj, zj),
                Section = PropName ?? string.Empty
            };
            Items[b.Name] = b;
            Name = b.Name;
            return 0;
        }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            MyName = Items.Keys.ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        /// <summary>
        /// This stub ignores csys and gives every frame an empty story, zero offsets and cardinal
        /// point 10, whereas the host reports each frame's own story, insertion point and offsets
        /// in the requested system.
        /// </summary>
        public int GetAllFrames(ref int NumberNames, ref string[] MyName, ref string[] PropName, ref string[] StoryName,
            ref string[] PointName1, ref string[] PointName2,
            ref double[] Point1X, ref double[] Point1Y, ref double[] Point1Z,
            ref double[] Point2X, ref double[] Point2Y, ref double[] Point2Z,
            ref double[] Angle, ref double[] Offset1X, ref double[] Offset2X, ref double[] Offset1Y, ref double[] Offset2Y,
            ref double[] Offset1Z, ref double[] Offset2Z, ref int[] CardinalPoint, string csys = "Global")
        {
            var l = Items.Values.ToList();
            int n = l.Count;
            NumberNames = n;
            MyName = l.Select(b => b.Name).ToArray();
            PropName = l.Select(b => b.Section).ToArray();
            StoryName = Enumerable.Repeat(string.Empty, n).ToArray();
            PointName1 = l.Select(b => b.Point1).ToArray();
            PointName2 = l.Select(b => b.Point2).ToArray();
            var p = _model.PointObj.Items;
            Point1X = l.Select(b => p[b.Point1].X).ToArray();
            Point1Y = l.Select(b => p[b.Point1].Y).ToArray();
            Point1Z = l.Select(b => p[b.Point1].Z).ToArray();
            Point2X = l.Select(b => p[b.Point2].X).ToArray();
            Point2Y = l.Select(b => p[b.Point2].Y).ToArray();
            Point2Z = l.Select(b => p[b.Point2].Z).ToArray();
            Angle = l.Select(b => b.Angle).ToArray();
            Offset1X = new double[n]; Offset2X = new double[n];
            Offset1Y = new double[n]; Offset2Y = new double[n];
            Offset1Z = new double[n]; Offset2Z = new double[n];
            CardinalPoint = Enumerable.Repeat(10, n).ToArray();
            return 0;
        }

        public int GetPoints(string Name, ref string Point1, ref string Point2)
        {
            if (Name == null || !Items.TryGetValue(Name, out var b)) return 1;
            Point1 = b.Point1; Point2 = b.Point2;
            return 0;
        }

        public int GetSection(string Name, ref string PropName, ref string SAuto)
        {
            if (Name == null || !Items.TryGetValue(Name, out var b)) return 1;
            PropName = b.Section; SAuto = string.Empty;
            return 0;
        }

        public int ChangeName(string Name, string NewName)
        {
            if (Name == null || string.IsNullOrEmpty(NewName) || Items.ContainsKey(NewName) || !Items.TryGetValue(Name, out var b)) return 1;
            Items.Remove(Name);
            b.Name = NewName;
            Items[NewName] = b;
            return 0;
        }

        public int SetSection(string Name, string PropName)
        {
            if (Name == null || !Items.TryGetValue(Name, out var b)) return 1;
            b.Section = PropName ?? string.Empty;
            return 0;
        }

        public int SetLocalAxes(string Name, double Ang)
        {
            if (Name == null || !Items.TryGetValue(Name, out var b)) return 1;
            b.Angle = Ang;
            return 0;
        }

        /// <summary>
        /// ItemType is ignored here, as in area selection, so Name is always a frame; given Group,
        /// the host selects that group's objects instead.
        /// </summary>
        public int SetSelected(string Name, bool Selected, eItemType ItemType = eItemType.Objects)
        {
            if (Name == null || !Items.TryGetValue(Name, out var b)) return 1;
            b.Selected = Selected;
            return 0;
        }

        public int Delete(string Name)
        {
            return Name != null && Items.Remove(Name) ? 0 : 1;
        }

        /// <summary>
        /// This stub keeps only the pattern, the two distances and Val1: MyType, Dir, CSys, RelDist
        /// and Val2 are ignored, so a trapezoidal load is stored as uniform, unlike the host.
        /// </summary>
        public int SetLoadDistributed(string Name, string LoadPat, int MyType, int Dir, double Dist1, double Dist2, double Val1, double Val2,
            string CSys = "Global", bool RelDist = true, bool Replace = true)
        {
            if (Name == null || !Items.TryGetValue(Name, out var b)) return 1;
            if (Replace) b.Loads.RemoveAll(c => string.Equals(c.Pattern, LoadPat, StringComparison.OrdinalIgnoreCase));
            b.Loads.Add((LoadPat, Dist1, Dist2, Val1));
            return 0;
        }
    }
}
