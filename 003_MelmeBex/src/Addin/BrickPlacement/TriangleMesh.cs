/*
 * Holds an indexed triangle mesh: a vertex list plus a flat index list in which each consecutive
 * group of three entries is one triangle. Callers fill both lists directly through the exposed
 * properties. Edges are compared as sorted index pairs, so triangles are neighbours only when they
 * share vertex indices, not merely coinciding coordinates. SplitIntoComponents first calls
 * SeparateNonManifoldVertices, which edits this mesh in place by adding vertices and rewriting
 * indices. It then groups triangles joined by edges used exactly twice into separate meshes.
 * ComputeVolume sums signed tetrahedra against the origin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Addin.BrickPlacement;

public sealed class TriangleMesh
{
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly List<Vertex3D> _vertices = new List<Vertex3D>();
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly List<int> _triangulos = new List<int>();

  public List<Vertex3D> Vertices => this._vertices;

  public List<int> Triangulos => this._triangulos;

  /// <summary>
  /// Any trailing indices beyond a multiple of three are not counted as a triangle.
  /// </summary>
  public int CantidadTriangulos => this.Triangulos.Count / 3;

  /// <summary>
  /// Counts undirected edges used by anything other than exactly two triangles, which covers open
  /// borders (one use) and non-manifold edges (three or more); winding direction is not checked.
  /// </summary>
  public int CountBoundaryEdges()
  {
    Dictionary<(int, int), int> edgeUses = new Dictionary<(int, int), int>();
    for (int index = 0; index < this.Triangulos.Count; index += 3)
    {
      for (int corner = 0; corner < 3; ++corner)
      {
        int v0 = this.Triangulos[index + corner];
        int v1 = this.Triangulos[index + (corner + 1) % 3];
        (int, int) edge = v0 < v1 ? (v0, v1) : (v1, v0);
        edgeUses[edge] = edgeUses.TryGetValue(edge, out int count) ? count + 1 : 1;
      }
    }
    int openEdges = 0;
    foreach (int uses in edgeUses.Values)
    {
      if (uses != 2)
        ++openEdges;
    }
    return openEdges;
  }

  public List<TriangleMesh> SplitIntoComponents()
  {
    // Runs first and changes this mesh in place: fans that touch only at a vertex get their own
    // nudged copies of that vertex before grouping.
    this.SeparateNonManifoldVertices();
    int cantidadTriangulos = this.CantidadTriangulos;
    // Union-find over triangle indices, in which each triangle starts as its own root.
    int[] padre = new int[cantidadTriangulos];
    for (int index = 0; index < cantidadTriangulos; ++index)
      padre[index] = index;
    Dictionary<(int, int), List<int>> edgeTriangles = new Dictionary<(int, int), List<int>>();
    for (int index = 0; index < cantidadTriangulos; ++index)
    {
      for (int index2 = 0; index2 < 3; ++index2)
      {
        int v0 = this.Triangulos[3 * index + index2];
        int v1 = this.Triangulos[3 * index + (index2 + 1) % 3];
        (int, int) key = v0 < v1 ? (v0, v1) : (v1, v0);
        List<int> triangles;
        if (!edgeTriangles.TryGetValue(key, out triangles))
          edgeTriangles[key] = triangles = new List<int>(2);
        triangles.Add(index);
      }
    }
    // Only edges shared by exactly two triangles join them, so border edges and edges with three
    // or more triangles connect nothing, and such meshes come out split.
    foreach (List<int> triangles in edgeTriangles.Values)
    {
      if (triangles.Count == 2)
        Union(triangles[0], triangles[1]);
    }
    // For each root this keeps the component mesh and a map from old to new vertex index, so a
    // vertex is copied once into every component that uses it.
    Dictionary<int, TriangleMesh> components = new Dictionary<int, TriangleMesh>();
    Dictionary<int, Dictionary<int, int>> vertexMaps = new Dictionary<int, Dictionary<int, int>>();
    for (int index3 = 0; index3 < cantidadTriangulos; ++index3)
    {
      int key = Find(index3);
      TriangleMesh component;
      if (!components.TryGetValue(key, out component))
      {
        components[key] = component = new TriangleMesh();
        vertexMaps[key] = new Dictionary<int, int>();
      }
      Dictionary<int, int> vertexMap = vertexMaps[key];
      for (int index4 = 0; index4 < 3; ++index4)
      {
        int oldIndex = this.Triangulos[3 * index3 + index4];
        int newIndex;
        if (!vertexMap.TryGetValue(oldIndex, out newIndex))
        {
          newIndex = component.Vertices.Count;
          component.Vertices.Add(this.Vertices[oldIndex]);
          vertexMap[oldIndex] = newIndex;
        }
        component.Triangulos.Add(newIndex);
      }
    }
    return new List<TriangleMesh>(components.Values);

    // Path halving: each step points the node at its grandparent, which shortens later lookups.
    int Find(int A)
    {
      while (padre[A] != A)
        A = padre[A] = padre[padre[A]];
      return A;
    }

    // No rank is kept; the first root is simply hung under the second.
    void Union(int A, int B)
    {
      int rootA = Find(A);
      int rootB = Find(B);
      if (rootA == rootB)
        return;
      padre[rootA] = rootB;
    }
  }

  /// <summary>
  /// Gives each triangle fan that meets others only at a vertex its own vertex. For every vertex
  /// used by two or more triangles, the triangles around it are grouped. Two join when they share
  /// another vertex that exactly two of those triangles use, which is an edge through the vertex.
  /// The first group keeps the original vertex. Each later group gets a new one moved toward the
  /// average corner of its triangles.
  /// </summary>
  public void SeparateNonManifoldVertices()
  {
    int cantidadTriangulos = this.CantidadTriangulos;
    Dictionary<int, List<int>> vertexTriangles = new Dictionary<int, List<int>>();
    for (int triangle = 0; triangle < cantidadTriangulos; ++triangle)
    {
      for (int index = 0; index < 3; ++index)
      {
        int vertexIndex = this.Triangulos[3 * triangle + index];
        List<int> triangles;
        if (!vertexTriangles.TryGetValue(vertexIndex, out triangles))
          vertexTriangles[vertexIndex] = triangles = new List<int>(6);
        triangles.Add(triangle);
      }
    }
    foreach (KeyValuePair<int, List<int>> vertexEntry in vertexTriangles)
    {
      int vertexIndex = vertexEntry.Key;
      List<int> related = vertexEntry.Value;
      if (related.Count >= 2)
      {
        Dictionary<int, int> groupOf = new Dictionary<int, int>();
        int groupCount = 0;
        foreach (int seed in related)
        {
          if (!groupOf.ContainsKey(seed))
          {
            Stack<int> intStack = new Stack<int>();
            intStack.Push(seed);
            groupOf[seed] = groupCount;
            while (intStack.Count > 0)
            {
              int tri = intStack.Pop();
              foreach (int other in related)
              {
                if (!groupOf.ContainsKey(other))
                {
                  // A second shared vertex means the two triangles share an edge ending at vertexIndex.
                  int sharedVertex = this.FindSharedVertex(tri, other, vertexIndex);
                  if (sharedVertex >= 0)
                  {
                    // Counting the triangles around vertexIndex that hold that other vertex keeps an edge
                    // with three or more triangles from merging groups.
                    int sharing = 0;
                    foreach (int candidate in related)
                    {
                      if (this.ContainsVertex(candidate, sharedVertex))
                        ++sharing;
                    }
                    if (sharing == 2)
                    {
                      groupOf[other] = groupCount;
                      intStack.Push(other);
                    }
                  }
                }
              }
            }
            ++groupCount;
          }
        }
        // Only when two or more groups exist is anything changed; a single fan around the vertex
        // is left as it is.
        if (groupCount >= 2)
        {
          int[] groupVertex = new int[groupCount];
          groupVertex[0] = vertexIndex;
          Vertex3D vert = this.Vertices[vertexIndex];
          for (int index1 = 1; index1 < groupCount; ++index1)
          {
            double sumX = 0.0;
            double sumY = 0.0;
            double sumZ = 0.0;
            int cornerCount = 0;
            foreach (KeyValuePair<int, int> groupEntry in groupOf)
            {
              if (groupEntry.Value == index1)
              {
                for (int index2 = 0; index2 < 3; ++index2)
                {
                  Vertex3D vertex = this.Vertices[this.Triangulos[3 * groupEntry.Key + index2]];
                  sumX += vertex.X;
                  sumY += vertex.Y;
                  sumZ += vertex.Z;
                  ++cornerCount;
                }
              }
            }
            double dx = sumX / (double) cornerCount - vert.X;
            double dy = sumY / (double) cornerCount - vert.Y;
            double dz = sumZ / (double) cornerCount - vert.Z;
            double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // The offset length is min(0.003, distance/3) toward the group's average corner.
            // Example: an average 0.03 away moves the copy by min(0.003, 0.01) = 0.003. An average
            // within 1E-09 gives no offset, so the copy lands exactly on the original.
            double scale = distance > 1E-09 ? Math.Min(0.003, distance / 3.0) / distance : 0.0;
            groupVertex[index1] = this.Vertices.Count;
            this.Vertices.Add(new Vertex3D(vert.X + dx * scale, vert.Y + dy * scale, vert.Z + dz * scale));
          }
          // Rewrites vertexIndex to the group's new index in every triangle outside group 0; group 0
          // keeps the original index.
          foreach (KeyValuePair<int, int> groupEntry in groupOf)
          {
            if (groupEntry.Value != 0)
            {
              for (int index = 0; index < 3; ++index)
              {
                if (this.Triangulos[3 * groupEntry.Key + index] == vertexIndex)
                  this.Triangulos[3 * groupEntry.Key + index] = groupVertex[groupEntry.Value];
              }
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// Adds the scalar triple product v1·(v2×v3) of each triangle, which is six times the signed
  /// volume of its tetrahedron to the origin. The triangle (1,0,0),(0,1,0),(0,0,1) adds 1, giving
  /// 1/6. For a closed, consistently wound mesh the total is the enclosed volume, with its sign set
  /// by the winding.
  /// </summary>
  public double ComputeVolume()
  {
    double sum = 0.0;
    for (int index = 0; index < this.Triangulos.Count; index += 3)
    {
      Vertex3D vertex1 = this.Vertices[this.Triangulos[index]];
      Vertex3D vertex2 = this.Vertices[this.Triangulos[index + 1]];
      Vertex3D vertex3 = this.Vertices[this.Triangulos[index + 2]];
      sum += vertex1.X * (vertex2.Y * vertex3.Z - vertex2.Z * vertex3.Y) - vertex1.Y * (vertex2.X * vertex3.Z - vertex2.Z * vertex3.X) + vertex1.Z * (vertex2.X * vertex3.Y - vertex2.Y * vertex3.X);
    }
    return sum / 6.0;
  }

  private bool ContainsVertex(int tri, int idx)
  {
    return this.Triangulos[3 * tri] == idx || this.Triangulos[3 * tri + 1] == idx || this.Triangulos[3 * tri + 2] == idx;
  }

  /// <summary>
  /// Returns the first vertex of t1, other than exclude, that t2 also uses, or -1 when there is
  /// none.
  /// </summary>
  private int FindSharedVertex(int t1, int t2, int exclude)
  {
    for (int index1 = 0; index1 < 3; ++index1)
    {
      int vertex = this.Triangulos[3 * t1 + index1];
      if (vertex != exclude)
      {
        for (int index2 = 0; index2 < 3; ++index2)
        {
          if (this.Triangulos[3 * t2 + index2] == vertex)
            return vertex;
        }
      }
    }
    return -1;
  }
}
