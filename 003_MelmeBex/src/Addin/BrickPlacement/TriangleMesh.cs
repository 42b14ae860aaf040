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
    Dictionary<(int, int), int> dictionary = new Dictionary<(int, int), int>();
    for (int index = 0; index < this.Triangulos.Count; index += 3)
    {
      for (int key1 = 0; key1 < 3; ++key1)
      {
        int key2 = this.Triangulos[index + key1];
        int num = this.Triangulos[index + (key1 + 1) % 3];
        (int, int) key3 = key2 < num ? (key2, num) : (num, key2);
        dictionary[key3] = dictionary.TryGetValue(key3, out int count) ? count + 1 : 1;
      }
    }
    int num1 = 0;
    foreach (int num2 in dictionary.Values)
    {
      if (num2 != 2)
        ++num1;
    }
    return num1;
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
    Dictionary<(int, int), List<int>> dictionary = new Dictionary<(int, int), List<int>>();
    for (int index = 0; index < cantidadTriangulos; ++index)
    {
      for (int index2 = 0; index2 < 3; ++index2)
      {
        int num1 = this.Triangulos[3 * index + index2];
        int num2 = this.Triangulos[3 * index + (index2 + 1) % 3];
        (int, int) key = num1 < num2 ? (num1, num2) : (num2, num1);
        List<int> intList;
        if (!dictionary.TryGetValue(key, out intList))
          dictionary[key] = intList = new List<int>(2);
        intList.Add(index);
      }
    }
    // Only edges shared by exactly two triangles join them, so border edges and edges with three
    // or more triangles connect nothing, and such meshes come out split.
    foreach (List<int> intList in dictionary.Values)
    {
      if (intList.Count == 2)
        Union(intList[0], intList[1]);
    }
    // For each root this keeps the component mesh and a map from old to new vertex index, so a
    // vertex is copied once into every component that uses it.
    Dictionary<int, TriangleMesh> dictionary1 = new Dictionary<int, TriangleMesh>();
    Dictionary<int, Dictionary<int, int>> dictionary2 = new Dictionary<int, Dictionary<int, int>>();
    for (int index3 = 0; index3 < cantidadTriangulos; ++index3)
    {
      int key = Find(index3);
      TriangleMesh component;
      if (!dictionary1.TryGetValue(key, out component))
      {
        dictionary1[key] = component = new TriangleMesh();
        dictionary2[key] = new Dictionary<int, int>();
      }
      Dictionary<int, int> dictionary3 = dictionary2[key];
      for (int index4 = 0; index4 < 3; ++index4)
      {
        int num = this.Triangulos[3 * index3 + index4];
        int index5;
        if (!dictionary3.TryGetValue(num, out index5))
        {
          index5 = component.Vertices.Count;
          component.Vertices.Add(this.Vertices[num]);
          dictionary3[num] = index5;
        }
        component.Triangulos.Add(index5);
      }
    }
    return new List<TriangleMesh>((IEnumerable<TriangleMesh>) dictionary1.Values);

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
      int num1 = Find(A);
      int num2 = Find(B);
      if (num1 == num2)
        return;
      padre[num1] = num2;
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
    Dictionary<int, List<int>> dictionary = new Dictionary<int, List<int>>();
    for (int key1 = 0; key1 < cantidadTriangulos; ++key1)
    {
      for (int index = 0; index < 3; ++index)
      {
        int key2 = this.Triangulos[3 * key1 + index];
        List<int> intList;
        if (!dictionary.TryGetValue(key2, out intList))
          dictionary[key2] = intList = new List<int>(6);
        intList.Add(key1);
      }
    }
    foreach (KeyValuePair<int, List<int>> keyValuePair in dictionary)
    {
      int key1 = keyValuePair.Key;
      List<int> related = keyValuePair.Value;
      if (related.Count >= 2)
      {
        Dictionary<int, int> dictionary1 = new Dictionary<int, int>();
        int num1 = 0;
        foreach (int key2 in related)
        {
          if (!dictionary1.ContainsKey(key2))
          {
            Stack<int> intStack = new Stack<int>();
            intStack.Push(key2);
            dictionary1[key2] = num1;
            while (intStack.Count > 0)
            {
              int tri = intStack.Pop();
              foreach (int num2 in related)
              {
                if (!dictionary1.ContainsKey(num2))
                {
                  // A second shared vertex means the two triangles share an edge ending at key1.
                  int key3 = this.FindSharedVertex(tri, num2, key1);
                  if (key3 >= 0)
                  {
                    // Counting the triangles around key1 that hold that other vertex keeps an edge
                    // with three or more triangles from merging groups.
                    int num3 = 0;
                    foreach (int num4 in related)
                    {
                      if (this.ContainsVertex(num4, key3))
                        ++num3;
                    }
                    if (num3 == 2)
                    {
                      dictionary1[num2] = num1;
                      intStack.Push(num2);
                    }
                  }
                }
              }
            }
            ++num1;
          }
        }
        // Only when two or more groups exist is anything changed; a single fan around the vertex
        // is left as it is.
        if (num1 >= 2)
        {
          int[] numArray = new int[num1];
          numArray[0] = key1;
          Vertex3D vert = this.Vertices[key1];
          for (int index1 = 1; index1 < num1; ++index1)
          {
            double num2 = 0.0;
            double num3 = 0.0;
            double num4 = 0.0;
            int num5 = 0;
            foreach (KeyValuePair<int, int> keyValuePair1 in dictionary1)
            {
              if (keyValuePair1.Value == index1)
              {
                for (int index2 = 0; index2 < 3; ++index2)
                {
                  Vertex3D vertex = this.Vertices[this.Triangulos[3 * keyValuePair1.Key + index2]];
                  num2 += vertex.X;
                  num3 += vertex.Y;
                  num4 += vertex.Z;
                  ++num5;
                }
              }
            }
            double num6 = num2 / (double) num5 - vert.X;
            double num7 = num3 / (double) num5 - vert.Y;
            double num8 = num4 / (double) num5 - vert.Z;
            double num9 = Math.Sqrt(num6 * num6 + num7 * num7 + num8 * num8);
            // The offset length is min(0.003, distance/3) toward the group's average corner.
            // Example: an average 0.03 away moves the copy by min(0.003, 0.01) = 0.003. An average
            // within 1E-09 gives no offset, so the copy lands exactly on the original.
            double num10 = num9 > 1E-09 ? Math.Min(0.003, num9 / 3.0) / num9 : 0.0;
            numArray[index1] = this.Vertices.Count;
            this.Vertices.Add(new Vertex3D(vert.X + num6 * num10, vert.Y + num7 * num10, vert.Z + num8 * num10));
          }
          // Rewrites key1 to the group's new index in every triangle outside group 0; group 0
          // keeps the original index.
          foreach (KeyValuePair<int, int> keyValuePair1 in dictionary1)
          {
            if (keyValuePair1.Value != 0)
            {
              for (int index = 0; index < 3; ++index)
              {
                if (this.Triangulos[3 * keyValuePair1.Key + index] == key1)
                  this.Triangulos[3 * keyValuePair1.Key + index] = numArray[keyValuePair1.Value];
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
    double num = 0.0;
    for (int index = 0; index < this.Triangulos.Count; index += 3)
    {
      Vertex3D vertex1 = this.Vertices[this.Triangulos[index]];
      Vertex3D vertex2 = this.Vertices[this.Triangulos[index + 1]];
      Vertex3D vertex3 = this.Vertices[this.Triangulos[index + 2]];
      num += vertex1.X * (vertex2.Y * vertex3.Z - vertex2.Z * vertex3.Y) - vertex1.Y * (vertex2.X * vertex3.Z - vertex2.Z * vertex3.X) + vertex1.Z * (vertex2.X * vertex3.Y - vertex2.Y * vertex3.X);
    }
    return num / 6.0;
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
      int num = this.Triangulos[3 * t1 + index1];
      if (num != exclude)
      {
        for (int index2 = 0; index2 < 3; ++index2)
        {
          if (this.Triangulos[3 * t2 + index2] == num)
            return num;
        }
      }
    }
    return -1;
  }
}
