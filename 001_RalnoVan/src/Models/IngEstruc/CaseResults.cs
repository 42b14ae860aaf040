/*
 * Holds analysis output per named result set and lets sets be merged. AddScaled builds a load
 * combination by adding factored sets into an accumulator. EnvelopeWith keeps the
 * largest-magnitude value of each component across sets. ApplyToModel writes one set back onto the
 * model's nodes and elements. All three dictionaries are keyed by the model's node and element Id,
 * so ApplyToModel finds only entries whose keys match those Ids. Sets are built or enveloped
 * first, and the chosen set is applied last.
 */
using System;
using System.Collections.Generic;

namespace RalnoVan.Models.IngEstruc
{
    /// <summary>
    /// Overall result of an analysis run: governing displacements and forces.
    /// </summary>
    public sealed class AnalysisResult
    {
        public double MaxDispX   { get; set; }   // metres
        public double MaxDispY   { get; set; }
        public double MaxDispZ   { get; set; }
        public double MaxDrift   { get; set; }
        public double MaxMoment  { get; set; }   // kN·m
        public double MaxShear   { get; set; }   // kN
        public TimeSpan SolveTime { get; set; }
    }

    /// <summary>
    /// Displacements + element forces for ONE named result set (e.g. "D",
    /// "L", or "1.4D"). Keyed by the ORIGINAL node/element IDs so multiple
    /// sets coexist without clobbering the mesh's sequential IDs.
    /// </summary>
    public sealed class CaseResults
    {
        /// <summary>
        /// ApplyToModel writes this to model.ActiveResultSet, so it names whichever set was applied
        /// last.
        /// </summary>
        public string Name { get; set; } = "";
        // nodeId → [dx, dy, dz, rx, ry, rz]
        public Dictionary<int, double[]> NodeDisp { get; } = new Dictionary<int, double[]>();
        // elementId → axial, Vy, Vz, Mx, My_i, My_j, Mz_i, Mz_j, wLocalY, wLocalZ
        public Dictionary<int, double[]> ElemForce { get; } = new Dictionary<int, double[]>();
        // BaseId → [Fx, Fy, Fz, Mx, My, Mz] reaction forces (kN, kN·m)
        public Dictionary<int, double[]> NodeReac { get; } = new Dictionary<int, double[]>();

        /// <summary>Adds <paramref name="other"/>'s quantities × <paramref name="factor"/> into this one.</summary>
        public void AddScaled(CaseResults other, double factor)
        {
            foreach (var kv in other.NodeDisp)
            {
                // A key missing here starts from a zero vector. So an empty accumulator fed
                // AddScaled(D, 1.2) then AddScaled(L, 1.6) yields 1.2D + 1.6L; e.g. dx values of
                // 0.002 and 0.001 give 0.0024 + 0.0016 = 0.004.
                if (!NodeDisp.TryGetValue(kv.Key, out var d)) NodeDisp[kv.Key] = d = new double[6];
                for (int i = 0; i < 6; i++) d[i] += factor * kv.Value[i];
            }
            foreach (var kv in other.ElemForce)
            {
                if (!ElemForce.TryGetValue(kv.Key, out var f))
                    ElemForce[kv.Key] = f = new double[10];
                // Ten entries are read from the source, so every element-force array added here
                // must have at least ten components.
                for (int i = 0; i < 10; i++) f[i] += factor * kv.Value[i];
            }
            foreach (var kv in other.NodeReac)
            {
                if (!NodeReac.TryGetValue(kv.Key, out var r)) NodeReac[kv.Key] = r = new double[6];
                for (int i = 0; i < 6; i++) r[i] += factor * kv.Value[i];
            }
        }

        /// <summary>
        /// Keeps the element-wise envelope (max |value| per component) of
        /// itself and <paramref name="other"/>.
        /// </summary>
        public void EnvelopeWith(CaseResults other)
        {
            foreach (var kv in other.NodeDisp)
            {
                // A new key gets a copy rather than the source array, because later envelope steps
                // overwrite cur in place.
                if (!NodeDisp.TryGetValue(kv.Key, out var cur)) { NodeDisp[kv.Key] = (double[])kv.Value.Clone(); continue; }
                // Components are compared independently, so an enveloped vector can mix values
                // from different sets. The sign of the winner is kept and ties keep the current
                // value: a current −5 against 3 stays −5, and against 7 becomes 7.
                for (int i = 0; i < 6; i++)
                    if (Math.Abs(kv.Value[i]) > Math.Abs(cur[i])) cur[i] = kv.Value[i];
            }
            foreach (var kv in other.ElemForce)
            {
                if (!ElemForce.TryGetValue(kv.Key, out var cur)) { ElemForce[kv.Key] = (double[])kv.Value.Clone(); continue; }
                for (int i = 0; i < 10; i++)
                    if (Math.Abs(kv.Value[i]) > Math.Abs(cur[i])) cur[i] = kv.Value[i];
            }
            foreach (var kv in other.NodeReac)
            {
                if (!NodeReac.TryGetValue(kv.Key, out var cur)) { NodeReac[kv.Key] = (double[])kv.Value.Clone(); continue; }
                for (int i = 0; i < 6; i++)
                    if (Math.Abs(kv.Value[i]) > Math.Abs(cur[i])) cur[i] = kv.Value[i];
            }
        }

        /// <summary>Copies results back onto the model, matching by original ID.</summary>
        public void ApplyToModel(StructuralModel model)
        {
            foreach (var n in model.Nodes)
            {
                // A node with no displacement entry keeps the displacement it already had; only
                // HasReaction is reset for nodes without a reaction entry.
                if (NodeDisp.TryGetValue(n.Id, out var d))
                {
                    n.DispUx = d[0]; n.DispUy = d[1]; n.DispUz = d[2];
                    n.RotRx = d[3]; n.RotRy = d[4]; n.RotRz = d[5];
                }
                if (NodeReac.TryGetValue(n.Id, out var r))
                {
                    n.ReacFx = r[0]; n.ReacFy = r[1]; n.ReacFz = r[2];
                    n.ReacMx = r[3]; n.ReacMy = r[4]; n.ReacMz = r[5];
                    n.HasReaction = true;
                }
                else
                {
                    n.HasReaction = false;
                }
            }
            foreach (var el in model.Elements)
            {
                if (ElemForce.TryGetValue(el.Id, out var f))
                {
                    el.AxialForce = f[0]; el.ShearY = f[1]; el.ShearZ = f[2]; el.MomentX = f[3];
                    el.MomentY_I = f[4]; el.MomentY_J = f[5]; el.MomentZ_I = f[6]; el.MomentZ_J = f[7];
                    // Indices 0 to 7 are read unconditionally. The distributed loads are copied
                    // only from arrays of ten or more entries; otherwise WLocalY and WLocalZ keep
                    // their previous values.
                    if (f.Length >= 10) { el.WLocalY = f[8]; el.WLocalZ = f[9]; }
                }
            }
            model.ActiveResultSet = Name;
        }
    }
}
