/*
 * Smooths curved imported meshes by Loop subdivision and leaves boxy ones alone. Process is the
 * only entry point. It checks the global switch and asks DecideLevels how many rounds the mesh's
 * dihedral-angle profile warrants. It then runs SubdivideOnce that many times on Vec3 copies and
 * converts the result into a new SkpMesh. Both steps rely on one edge table from BuildEdges, which
 * records for each undirected edge its first two faces and their opposite corners, and on unit
 * face normals for measuring the angle between neighbours. The same 50-degree threshold marks an
 * edge as smooth in DecideLevels and as a crease in SubdivideOnce.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using MelmeBex.Models.Ladrillo;
using MelmeBex.Models.Skp;

namespace MelmeBex.Services.Skp
{
    /// <summary>
    /// Organic smoothing via Loop subdivision of the triangle mesh.
    ///
    /// DECIDED per mesh: meshes with mostly hard edges or no real curvature get 0 levels,
    /// smooth meshes get 2 levels below 1500 triangles, 1 level below 6000, otherwise 0.
    /// Levels are then clamped so the output stays under the DirectShape triangle limit.
    ///
    /// Pure deterministic CPU. Never touches the Revit document.
    /// </summary>
    internal static class SkpMeshSubdivider
    {
        public static SkpMesh Process(SkpMesh mesh)
        {
            if (!SkpGeometryOptions.EnableSubdivision) return mesh;
            try
            {
                int tris = mesh.Triangles.Count / 3;
                // Meshes under 4 triangles or 4 vertices are returned as the same instance.
                if (tris < 4 || mesh.Vertices.Count < 4) return mesh;

                int requested = DecideLevels(mesh);
                if (requested <= 0) return mesh;

                var verts = new List<Vec3>(mesh.Vertices.Count);
                foreach (XYZ v in mesh.Vertices) verts.Add(Vec3.From(v));
                // Working copies keep the input mesh unmodified. A new SkpMesh is built whenever
                // at least one level is requested.
                var tr = new List<int>(mesh.Triangles);

                for (int lvl = 0; lvl < requested; lvl++)
                {
                    // Each round multiplies the triangle count by four, so this tests the count
                    // after the next round. 1400 triangles give 5600 and then 22400, while 16000
                    // would give 64000, so the loop stops before that round.
                    if ((tr.Count / 3) * 4 > 60000) break;       // stay under the DirectShape cap
                    // A mesh with no edges ends the loop early and keeps the rounds already done.
                    if (!SubdivideOnce(ref verts, ref tr)) break;
                }

                var outMesh = new SkpMesh { Material = mesh.Material };
                foreach (Vec3 v in verts) outMesh.Vertices.Add(v.ToXYZ());
                outMesh.Triangles.AddRange(tr);
                return outMesh;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("MelmeBex", "SkpMeshSubdivider.Process",
                    "[SkpMeshSubdivider] " + ex.Message, ex);
                return mesh; // fall back to the faceted mesh
            }
        }

        /// 2 = subdivide, 1 = mild, 0 = none.
        private static int DecideLevels(SkpMesh mesh)
        {
            var pts = new Vec3[mesh.Vertices.Count];
            for (int i = 0; i < pts.Length; i++) pts[i] = Vec3.From(mesh.Vertices[i]);

            List<Edge> edges;
            BuildEdges(mesh.Triangles, out edges);
            Vec3[] normals = ComputeFaceNormals(pts, mesh.Triangles);

            // Only interior edges with two faces are counted. An edge is smooth when its
            // neighbouring normals differ by at most 50 degrees, and only those angles feed the
            // median.
            int total = 0, smooth = 0;
            var dih = new List<double>();
            foreach (Edge e in edges)
            {
                if (e.SecondFace < 0) continue;
                total++;
                double d = DihedralDeg(normals, e);
                if (d <= 50.0)
                {
                    smooth++;
                    dih.Add(d);
                }
            }
            if (total == 0) return 0;

            // Example: 100 interior edges, 80 of them smooth with a median of 15 degrees, and 1000
            // triangles pass both tests and get 2 levels. A flat patch split into triangles
            // contributes 0-degree edges that pull the median toward the 12-degree cutoff.
            double smoothRatio = (double)smooth / total;
            if (smoothRatio < 0.3) return 0;                        // hard edges everywhere
            if (SkpMeshOps.Median(dih) < 12.0) return 0;            // no real curvature

            int triCount = mesh.Triangles.Count / 3;
            if (triCount < 1500) return 2;
            if (triCount < 6000) return 1;
            return 0;
        }

        // ------------------------------------------------------------------ one SD cycle

        private static bool SubdivideOnce(ref List<Vec3> verts, ref List<int> tris)
        {
            int vertCount = verts.Count;
            var v = verts.ToArray();
            // Edges are rebuilt every round because the previous round renumbered the vertices and
            // triangles.
            Dictionary<long, Edge> edges = BuildEdges(tris, out List<Edge> edgeList);
            if (edgeList.Count == 0) return false;

            Vec3[] faceNormals = ComputeFaceNormals(v, tris);
            // Boundary edges and edges sharper than 50 degrees are creases. They get plain
            // midpoints and constrain how their endpoints move.
            foreach (Edge e in edgeList) e.Crease = e.SecondFace < 0 || DihedralDeg(faceNormals, e) > 50.0;

            var faceSum = new Vec3[vertCount];
            var faceCount = new int[vertCount];
            var crease = new List<int>[vertCount];
            for (int i = 0; i < vertCount; i++) crease[i] = new List<int>(2);

            // faceSum is the sum of edge-neighbour positions and faceCount is the vertex valence,
            // both taken from all incident edges. crease collects each vertex's neighbours across
            // crease edges.
            foreach (Edge e in edgeList)
            {
                faceSum[e.StartVertex] += v[e.EndVertex];
                faceSum[e.EndVertex] += v[e.StartVertex];
                faceCount[e.StartVertex]++;
                faceCount[e.EndVertex]++;
                if (e.Crease)
                {
                    crease[e.StartVertex].Add(e.EndVertex);
                    crease[e.EndVertex].Add(e.StartVertex);
                }
            }

            var newVerts = new List<Vec3>(vertCount + edgeList.Count);
            // Old vertices keep indices 0..vertCount-1 and edge points are appended after them, so
            // existing triangle indices stay valid for the even vertices.
            newVerts.AddRange(verts);

            // Edge-point odd vertices
            foreach (Edge e in edgeList)
            {
                Vec3 mid;
                if (e.Crease || e.SecondFace < 0)
                {
                    mid = (v[e.StartVertex] + v[e.EndVertex]) * 0.5;
                }
                else
                {
                    // Smooth interior edges use the Loop edge mask: 3/8 of each endpoint plus 1/8
                    // of each opposite corner.
                    mid = ((v[e.StartVertex] + v[e.EndVertex]) * 0.375) + ((v[e.FirstOppositeVertex] + v[e.SecondOppositeVertex]) * 0.125);
                }
                e.OddIndex = newVerts.Count;
                newVerts.Add(mid);
            }

            // Vertex-point even vertices (updated in place)
            for (int i = 0; i < vertCount; i++)
            {
                int c = crease[i].Count;
                if (c == 0)
                {
                    // A smooth vertex of valence n gets Loop's beta weight. For n = 6, cos(π/3) =
                    // 0.5, so beta = (0.625 − 0.25)/6 = 1/16, and the vertex keeps 1 − 6/16 =
                    // 0.625 of itself plus 1/16 of each neighbour.
                    int n = faceCount[i];
                    // A valence below 2 leaves the position unchanged.
                    if (n < 2) continue;
                    double beta = (1.0 / n)
                                * (0.625 - Math.Pow(0.375 + 0.25 * Math.Cos(2.0 * Math.PI / n), 2));
                    newVerts[i] = (v[i] * (1.0 - n * beta)) + (faceSum[i] * beta);
                }
                else if (c == 2)
                {
                    // A vertex on a single crease line is smoothed along it only: 3/4 of itself
                    // plus 1/8 of each crease neighbour. Vertices with one, or three or more,
                    // crease edges keep their original position from the copy made above.
                    Vec3 avg = v[crease[i][0]] + v[crease[i][1]];
                    newVerts[i] = (v[i] * 0.75) + (avg * 0.125);
                }
            }

            var newTris = new List<int>(tris.Count * 4);
            for (int t = 0; t + 2 < tris.Count; t += 3)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                int ab = OddOf(edges, a, b);
                int bc = OddOf(edges, b, c);
                int ca = OddOf(edges, c, a);

                // If any of the three edge points is missing, the triangle is copied whole.
                if (ab < 0 || bc < 0 || ca < 0)
                {
                    newTris.Add(a); newTris.Add(b); newTris.Add(c);
                    continue;
                }

                // Three corner triangles plus the middle one, each listed in the parent's winding
                // order so the normals stay on the same side.
                newTris.Add(a); newTris.Add(ab); newTris.Add(ca);
                newTris.Add(b); newTris.Add(bc); newTris.Add(ab);
                newTris.Add(c); newTris.Add(ca); newTris.Add(bc);
                newTris.Add(ab); newTris.Add(bc); newTris.Add(ca);
            }

            verts = newVerts;
            tris = newTris;
            return true;
        }

        // ------------------------------------------------------------------ edge structures

        private sealed class Edge
        {
            public int StartVertex, EndVertex;
            /// <summary>
            /// Face indices are in triangle order. SecondFace stays -1 for boundary edges, and a
            /// third face sharing the edge is not recorded.
            /// </summary>
            public int FirstFace = -1, SecondFace = -1;
            public int FirstOppositeVertex = -1, SecondOppositeVertex = -1; // opposite vertices (defined when SecondFace >= 0)
            public bool Crease;
            /// <summary>
            /// Index of this edge's new midpoint vertex, set in SubdivideOnce and read back through
            /// OddOf.
            /// </summary>
            public int OddIndex = -1;
        }

        /// <summary>
        /// Order-independent key with the smaller index in the upper 32 bits and the larger in the
        /// lower, so (3,7) and (7,3) map to the same edge.
        /// </summary>
        private static long Key(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        /// <summary>Shared-edge map: edge key -> Edge. <paramref name="list"/> holds each edge once.</summary>
        private static Dictionary<long, Edge> BuildEdges(List<int> tris, out List<Edge> list)
        {
            var map = new Dictionary<long, Edge>(tris.Count);
            list = new List<Edge>(tris.Count);

            // Face index f covers triangle entries 3f..3f+2, matching the numbering in
            // ComputeFaceNormals.
            for (int t = 0, faceIdx = 0; t + 2 < tris.Count; t += 3, faceIdx++)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                AddEdge(map, list, a, b, c, faceIdx);
                AddEdge(map, list, b, c, a, faceIdx);
                AddEdge(map, list, c, a, b, faceIdx);
            }
            return map;
        }

        private static void AddEdge(Dictionary<long, Edge> map, List<Edge> list, int v0, int v1, int opp, int face)
        {
            long k = Key(v0, v1);
            Edge e;
            if (!map.TryGetValue(k, out e))
            {
                // Endpoints are stored sorted rather than in triangle order, so StartVertex is
                // always the smaller index.
                e = new Edge { StartVertex = Math.Min(v0, v1), EndVertex = Math.Max(v0, v1), FirstFace = face, FirstOppositeVertex = opp };
                map[k] = e;
                list.Add(e);
            }
            else if (e.SecondFace < 0)
            {
                // Only the second face is recorded; any further face on the same edge is ignored.
                e.SecondFace = face;
                e.SecondOppositeVertex = opp;
            }
        }

        private static int OddOf(Dictionary<long, Edge> edges, int a, int b)
        {
            Edge e;
            return edges.TryGetValue(Key(a, b), out e) ? e.OddIndex : -1;
        }

        private static Vec3[] ComputeFaceNormals(Vec3[] v, List<int> tris)
        {
            int faces = tris.Count / 3;
            var n = new Vec3[faces];
            for (int t = 0, f = 0; t + 2 < tris.Count; t += 3, f++)
                n[f] = FaceNormal(v[tris[t]], v[tris[t + 1]], v[tris[t + 2]]);
            return n;
        }

        /// <summary>Feature angle in degrees across an interior edge; 180 for a boundary edge.</summary>
        private static double DihedralDeg(Vec3[] faceNormals, Edge e)
        {
            if (e.SecondFace < 0 || e.FirstFace < 0) return 180.0;
            // 0 degrees means coplanar neighbours, and clamping keeps Acos inside its domain when
            // rounding goes slightly past ±1. Neighbours wound in opposite directions read near
            // 180 degrees and so count as creases.
            double d = faceNormals[e.FirstFace].Dot(faceNormals[e.SecondFace]);
            if (d > 1.0) d = 1.0; else if (d < -1.0) d = -1.0;
            return Math.Acos(d) * 180.0 / Math.PI;
        }

        private static Vec3 FaceNormal(Vec3 a, Vec3 b, Vec3 c)
        {
            Vec3 n = (b - a).Cross(c - a);
            return n.Unitario();
        }
    }
}
