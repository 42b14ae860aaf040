/*
 * Turns surface pieces into one welded triangle mesh; each piece is a plan polygon with Arriba and
 * Abajo heights per point. Every piece is fan-triangulated twice, with the Arriba faces wound one
 * way and the Abajo faces the other. Points are merged through a spatial hash grid whose tolerance
 * is the second argument. Degenerate triangles and coinciding opposite face pairs are then
 * removed. Directed edges left without a reverse twin are patched with triangles down to the
 * lowest vertex at the same plan position. The result goes into the output mesh's index list.
 */
using System;
using System.Collections.Generic;

namespace Addin.BrickPlacement;

public static class MeshBuilder
{
  /// <summary>
  /// Pieces with fewer than three points are skipped. The fan from point 0 covers a piece exactly
  /// only when the piece is convex in plan.
  /// </summary>
  public static TriangleMesh BuildMesh(IReadOnlyList<SurfacePiece> a, double b = 0.0015)
  {
    TriangleMesh output = new TriangleMesh();
    MeshBuilder.VertexHashGrid comparer = new MeshBuilder.VertexHashGrid(output.Vertices, b);
    List<int[]> faces = new List<int[]>();
    foreach (SurfacePiece valor in a)
    {
      int num1 = valor.X.Length;
      if (num1 >= 3)
      {
        // Pieces with negative signed area are read backwards, so every Arriba fan winds
        // counter-clockwise seen from above and every Abajo fan, with its order swapped, winds the
        // other way.
        bool flag = MeshBuilder.SignedArea(valor.X, valor.Y) > 0.0;
        int[] numArray1 = new int[num1];
        int[] numArray2 = new int[num1];
        for (int index = 0; index < num1; ++index)
        {
          int num2 = flag ? index : num1 - 1 - index;
          // Welding gives one index to a point shared by neighbouring pieces, and also to a point
          // whose Arriba and Abajo heights lie within the tolerance.
          numArray1[index] = comparer.GetOrAddVertex(valor.X[num2], valor.Y[num2], valor.Arriba[num2]);
          numArray2[index] = comparer.GetOrAddVertex(valor.X[num2], valor.Y[num2], valor.Abajo[num2]);
        }
        for (int index = 1; index + 1 < num1; ++index)
        {
          faces.Add(new int[3]
          {
            numArray1[0],
            numArray1[index],
            numArray1[index + 1]
          });
          faces.Add(new int[3]
          {
            numArray2[0],
            numArray2[index + 1],
            numArray2[index]
          });
        }
      }
    }
    // Welding can merge two corners of a triangle, for example on a sliver narrower than the
    // tolerance, so those triangles are dropped before edge matching.
    faces.RemoveAll(MeshBuilder.IsDegenerate);
    // When two pieces produce the same triangle with opposite winding, both copies lie inside the
    // solid, and both are removed.
    faces = MeshBuilder.RemoveOppositePairs(faces);
    // Directed edges: in a closed, consistently wound surface every edge (u,v) has a twin (v,u).
    HashSet<(int, int)> edges = new HashSet<(int, int)>();
    foreach (int[] numArray in faces)
    {
      for (int index = 0; index < 3; ++index)
        edges.Add((numArray[index], numArray[(index + 1) % 3]));
    }
    List<int[]> intArrayList = new List<int[]>();
    foreach ((int, int) key in edges)
    {
      int item1 = key.Item1;
      int item2 = key.Item2;
      // An edge without its reverse is an open border. The gap is closed with up to two triangles
      // when one end has a lower vertex at the same plan spot and the lowered edge (bottom of v,
      // bottom of u) exists.
      if (!edges.Contains((item2, item1)))
      {
        int a1 = comparer.FindBottomVertex(item1);
        int num = comparer.FindBottomVertex(item2);
        if (a1 != item1 || num != item2)
        {
          if (edges.Contains((num, a1)))
          {
            // When one end is already its own bottom vertex the quad collapses, and one triangle
            // is enough.
            if (a1 != item1)
              intArrayList.Add(new int[3]
              {
                item1,
                a1,
                num
              });
            if (num != item2)
              intArrayList.Add(new int[3]
              {
                item1,
                num,
                item2
              });
          }
        }
      }
    }
    faces.AddRange((IEnumerable<int[]>) intArrayList);
    // Patch triangles can still repeat a vertex, so they are filtered as the faces are copied.
    foreach (int[] a2 in faces)
    {
      if (!MeshBuilder.IsDegenerate(a2))
      {
        output.Triangulos.Add(a2[0]);
        output.Triangulos.Add(a2[1]);
        output.Triangulos.Add(a2[2]);
      }
    }
    return output;
  }

  private static bool IsDegenerate(int[] a) => a[0] == a[1] || a[1] == a[2] || a[0] == a[2];

  /// <summary>
  /// Groups faces by their sorted vertex triple. Within each group, every face is paired with the
  /// first later unpaired face of opposite winding, and both are marked for removal. Duplicates
  /// with the same winding and an unpaired odd face stay.
  /// </summary>
  private static List<int[]> RemoveOppositePairs(List<int[]> a)
  {
    Dictionary<(int, int, int), List<int>> dictionary = new Dictionary<(int, int, int), List<int>>();
    for (int index = 0; index < a.Count; ++index)
    {
      (int, int, int) key = MeshBuilder.SortedKey(a[index]);
      List<int> intList;
      if (!dictionary.TryGetValue(key, out intList))
        dictionary[key] = intList = new List<int>(2);
      intList.Add(index);
    }
    bool[] flagArray = new bool[a.Count];
    foreach (List<int> intList1 in dictionary.Values)
    {
      if (intList1.Count >= 2)
      {
        for (int index1 = 0; index1 < intList1.Count; ++index1)
        {
          if (!flagArray[intList1[index1]])
          {
            for (int index2 = index1 + 1; index2 < intList1.Count; ++index2)
            {
              if (!flagArray[intList1[index2]] && MeshBuilder.AreOpposite(a[intList1[index1]], a[intList1[index2]]))
              {
                flagArray[intList1[index1]] = flagArray[intList1[index2]] = true;
                break;
              }
            }
          }
        }
      }
    }
    List<int[]> intArrayList = new List<int[]>(a.Count);
    for (int index = 0; index < a.Count; ++index)
    {
      if (!flagArray[index])
        intArrayList.Add(a[index]);
    }
    return intArrayList;
  }

  /// <summary>
  /// Three compare-swaps sort ascending: (9,5,2) becomes (5,9,2), then (5,2,9), then (2,5,9).
  /// </summary>
  private static (int, int, int) SortedKey(int[] c)
  {
    int num1 = c[0];
    int num2 = c[1];
    int num3 = c[2];
    if (num1 > num2)
    {
      int num4 = num2;
      num2 = num1;
      num1 = num4;
    }
    if (num2 > num3)
    {
      int num5 = num3;
      num3 = num2;
      num2 = num5;
    }
    if (num1 > num2)
    {
      int num6 = num2;
      num2 = num1;
      num1 = num6;
    }
    return (num1, num2, num3);
  }

  /// <summary>
  /// True when b is a reversed under some rotation, so (1,2,3) is opposite to (3,2,1), (2,1,3) and
  /// (1,3,2).
  /// </summary>
  private static bool AreOpposite(int[] a, int[] b)
  {
    for (int index = 0; index < 3; ++index)
    {
      if (a[0] == b[index] && a[1] == b[(index + 2) % 3] && a[2] == b[(index + 1) % 3])
        return true;
    }
    return false;
  }

  /// <summary>
  /// Same shoelace sum as Polygon2D.ComputeSignedArea, taken over arrays.
  /// </summary>
  private static double SignedArea(double[] a, double[] b)
  {
    double num = 0.0;
    for (int index = 0; index < a.Length; ++index)
    {
      int index1 = (index + 1) % a.Length;
      num += a[index] * b[index1] - a[index1] * b[index];
    }
    return num / 2.0;
  }

  /// <summary>
  /// Spatial hash over the output vertex list. _celdas buckets vertices by 3D cell and _planta by
  /// plan cell, both with cells of size _tol. Because the cell size equals _tol, any point within
  /// _tol lies in one of the 27 surrounding cells (9 in plan).
  /// </summary>
  private sealed class VertexHashGrid
  {
    private readonly Dictionary<(long, long, long), List<int>> _celdas = new Dictionary<(long, long, long), List<int>>();
    private readonly Dictionary<(long, long), List<int>> _planta = new Dictionary<(long, long), List<int>>();
    private readonly List<Vertex3D> _vertices;
    private readonly double _tol;

    public VertexHashGrid(List<Vertex3D> a, double b)
    {
      this._vertices = a;
      this._tol = b;
    }

    /// <summary>
    /// Returns the first stored vertex within _tol, inclusive, or else appends a new one. Example
    /// with tol 0.0015: (0.001,0,0) floors to cell (0,0,0) and matches a stored origin at squared
    /// distance 1E-06 ≤ 2.25E-06. Matching is not transitive, so a later point at 0.002 gets its
    /// own index.
    /// </summary>
    public int GetOrAddVertex(double a, double b, double c)
    {
      long num1 = (long) Math.Floor(a / this._tol);
      long num2 = (long) Math.Floor(b / this._tol);
      long num3 = (long) Math.Floor(c / this._tol);
      double num4 = this._tol * this._tol;
      for (long key1 = num1 - 1L; key1 <= num1 + 1L; ++key1)
      {
        for (long key2 = num2 - 1L; key2 <= num2 + 1L; ++key2)
        {
          for (long key3 = num3 - 1L; key3 <= num3 + 1L; ++key3)
          {
            List<int> intList;
            if (this._celdas.TryGetValue((key1, key2, key3), out intList))
            {
              foreach (int key4 in intList)
              {
                Vertex3D vertex = this._vertices[key4];
                if ((vertex.X - a) * (vertex.X - a) + (vertex.Y - b) * (vertex.Y - b) + (vertex.Z - c) * (vertex.Z - c) <= num4)
                  return key4;
              }
            }
          }
        }
      }
      int count = this._vertices.Count;
      this._vertices.Add(new Vertex3D(a, b, c));
      MeshBuilder.VertexHashGrid.AddToCell<(long, long, long)>(this._celdas, (num1, num2, num3), count);
      MeshBuilder.VertexHashGrid.AddToCell<(long, long)>(this._planta, (num1, num2), count);
      return count;
    }

    /// <summary>
    /// Among vertices within _tol of vertex a in plan, returns the one with the smallest Z, or a
    /// itself when nothing is strictly lower.
    /// </summary>
    public int FindBottomVertex(int a)
    {
      Vertex3D vertex1 = this._vertices[a];
      long num1 = (long) Math.Floor(vertex1.X / this._tol);
      long num2 = (long) Math.Floor(vertex1.Y / this._tol);
      double num3 = this._tol * this._tol;
      int key1 = a;
      for (long key2 = num1 - 1L; key2 <= num1 + 1L; ++key2)
      {
        for (long key3 = num2 - 1L; key3 <= num2 + 1L; ++key3)
        {
          List<int> intList;
          if (this._planta.TryGetValue((key2, key3), out intList))
          {
            foreach (int index in intList)
            {
              Vertex3D vertex2 = this._vertices[index];
              if ((vertex2.X - vertex1.X) * (vertex2.X - vertex1.X) + (vertex2.Y - vertex1.Y) * (vertex2.Y - vertex1.Y) <= num3)
              {
                if (vertex2.Z < this._vertices[key1].Z)
                  key1 = index;
              }
            }
          }
        }
      }
      return key1;
    }

    private static void AddToCell<T>(Dictionary<T, List<int>> a, T b, int c)
    {
      List<int> intList;
      if (!a.TryGetValue(b, out intList))
        a[b] = intList = new List<int>(2);
      intList.Add(c);
    }
  }
}
