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
  public static TriangleMesh BuildMesh(IReadOnlyList<SurfacePiece> pieces, double tolerance = 0.0015)
  {
    TriangleMesh output = new TriangleMesh();
    MeshBuilder.VertexHashGrid comparer = new MeshBuilder.VertexHashGrid(output.Vertices, tolerance);
    List<int[]> faces = new List<int[]>();
    foreach (SurfacePiece piece in pieces)
    {
      int vertexCount = piece.X.Length;
      if (vertexCount >= 3)
      {
        // Pieces with negative signed area are read backwards, so every Arriba fan winds
        // counter-clockwise seen from above and every Abajo fan, with its order swapped, winds the
        // other way.
        bool counterClockwise = MeshBuilder.SignedArea(piece.X, piece.Y) > 0.0;
        int[] top = new int[vertexCount];
        int[] bottom = new int[vertexCount];
        for (int index = 0; index < vertexCount; ++index)
        {
          int source = counterClockwise ? index : vertexCount - 1 - index;
          // Welding gives one index to a point shared by neighbouring pieces, and also to a point
          // whose Arriba and Abajo heights lie within the tolerance.
          top[index] = comparer.GetOrAddVertex(piece.X[source], piece.Y[source], piece.Arriba[source]);
          bottom[index] = comparer.GetOrAddVertex(piece.X[source], piece.Y[source], piece.Abajo[source]);
        }
        for (int index = 1; index + 1 < vertexCount; ++index)
        {
          faces.Add(new int[3]
          {
            top[0],
            top[index],
            top[index + 1]
          });
          faces.Add(new int[3]
          {
            bottom[0],
            bottom[index + 1],
            bottom[index]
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
    foreach (int[] face in faces)
    {
      for (int index = 0; index < 3; ++index)
        edges.Add((face[index], face[(index + 1) % 3]));
    }
    List<int[]> patches = new List<int[]>();
    foreach ((int, int) key in edges)
    {
      int u = key.Item1;
      int v = key.Item2;
      // An edge without its reverse is an open border. The gap is closed with up to two triangles
      // when one end has a lower vertex at the same plan spot and the lowered edge (bottom of v,
      // bottom of u) exists.
      if (!edges.Contains((v, u)))
      {
        int bottomU = comparer.FindBottomVertex(u);
        int bottomV = comparer.FindBottomVertex(v);
        if (bottomU != u || bottomV != v)
        {
          if (edges.Contains((bottomV, bottomU)))
          {
            // When one end is already its own bottom vertex the quad collapses, and one triangle
            // is enough.
            if (bottomU != u)
              patches.Add(new int[3]
              {
                u,
                bottomU,
                bottomV
              });
            if (bottomV != v)
              patches.Add(new int[3]
              {
                u,
                bottomV,
                v
              });
          }
        }
      }
    }
    faces.AddRange(patches);
    // Patch triangles can still repeat a vertex, so they are filtered as the faces are copied.
    foreach (int[] face in faces)
    {
      if (!MeshBuilder.IsDegenerate(face))
      {
        output.Triangulos.Add(face[0]);
        output.Triangulos.Add(face[1]);
        output.Triangulos.Add(face[2]);
      }
    }
    return output;
  }

  private static bool IsDegenerate(int[] face) => face[0] == face[1] || face[1] == face[2] || face[0] == face[2];

  /// <summary>
  /// Groups faces by their sorted vertex triple. Within each group, every face is paired with the
  /// first later unpaired face of opposite winding, and both are marked for removal. Duplicates
  /// with the same winding and an unpaired odd face stay.
  /// </summary>
  private static List<int[]> RemoveOppositePairs(List<int[]> faces)
  {
    Dictionary<(int, int, int), List<int>> groups = new Dictionary<(int, int, int), List<int>>();
    for (int index = 0; index < faces.Count; ++index)
    {
      (int, int, int) key = MeshBuilder.SortedKey(faces[index]);
      List<int> group;
      if (!groups.TryGetValue(key, out group))
        groups[key] = group = new List<int>(2);
      group.Add(index);
    }
    bool[] removed = new bool[faces.Count];
    foreach (List<int> group in groups.Values)
    {
      if (group.Count >= 2)
      {
        for (int index1 = 0; index1 < group.Count; ++index1)
        {
          if (!removed[group[index1]])
          {
            for (int index2 = index1 + 1; index2 < group.Count; ++index2)
            {
              if (!removed[group[index2]] && MeshBuilder.AreOpposite(faces[group[index1]], faces[group[index2]]))
              {
                removed[group[index1]] = removed[group[index2]] = true;
                break;
              }
            }
          }
        }
      }
    }
    List<int[]> kept = new List<int[]>(faces.Count);
    for (int index = 0; index < faces.Count; ++index)
    {
      if (!removed[index])
        kept.Add(faces[index]);
    }
    return kept;
  }

  /// <summary>
  /// Three compare-swaps sort ascending: (9,5,2) becomes (5,9,2), then (5,2,9), then (2,5,9).
  /// </summary>
  private static (int, int, int) SortedKey(int[] face)
  {
    int first = face[0];
    int second = face[1];
    int third = face[2];
    if (first > second)
    {
      int swap = second;
      second = first;
      first = swap;
    }
    if (second > third)
    {
      int swap = third;
      third = second;
      second = swap;
    }
    if (first > second)
    {
      int swap = second;
      second = first;
      first = swap;
    }
    return (first, second, third);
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
  private static double SignedArea(double[] xs, double[] ys)
  {
    double sum = 0.0;
    for (int index = 0; index < xs.Length; ++index)
    {
      int next = (index + 1) % xs.Length;
      sum += xs[index] * ys[next] - xs[next] * ys[index];
    }
    return sum / 2.0;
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

    public VertexHashGrid(List<Vertex3D> vertices, double tolerance)
    {
      this._vertices = vertices;
      this._tol = tolerance;
    }

    /// <summary>
    /// Returns the first stored vertex within _tol, inclusive, or else appends a new one. Example
    /// with tol 0.0015: (0.001,0,0) floors to cell (0,0,0) and matches a stored origin at squared
    /// distance 1E-06 ≤ 2.25E-06. Matching is not transitive, so a later point at 0.002 gets its
    /// own index.
    /// </summary>
    public int GetOrAddVertex(double x, double y, double z)
    {
      long cx = (long) Math.Floor(x / this._tol);
      long cy = (long) Math.Floor(y / this._tol);
      long cz = (long) Math.Floor(z / this._tol);
      double tolSq = this._tol * this._tol;
      for (long i = cx - 1L; i <= cx + 1L; ++i)
      {
        for (long j = cy - 1L; j <= cy + 1L; ++j)
        {
          for (long k = cz - 1L; k <= cz + 1L; ++k)
          {
            List<int> bucket;
            if (this._celdas.TryGetValue((i, j, k), out bucket))
            {
              foreach (int candidate in bucket)
              {
                Vertex3D vertex = this._vertices[candidate];
                if ((vertex.X - x) * (vertex.X - x) + (vertex.Y - y) * (vertex.Y - y) + (vertex.Z - z) * (vertex.Z - z) <= tolSq)
                  return candidate;
              }
            }
          }
        }
      }
      int count = this._vertices.Count;
      this._vertices.Add(new Vertex3D(x, y, z));
      MeshBuilder.VertexHashGrid.AddToCell<(long, long, long)>(this._celdas, (cx, cy, cz), count);
      MeshBuilder.VertexHashGrid.AddToCell<(long, long)>(this._planta, (cx, cy), count);
      return count;
    }

    /// <summary>
    /// Among vertices within _tol of vertex vertexIndex in plan, returns the one with the smallest Z, or
    /// vertexIndex itself when nothing is strictly lower.
    /// </summary>
    public int FindBottomVertex(int vertexIndex)
    {
      Vertex3D origin = this._vertices[vertexIndex];
      long cx = (long) Math.Floor(origin.X / this._tol);
      long cy = (long) Math.Floor(origin.Y / this._tol);
      double tolSq = this._tol * this._tol;
      int lowest = vertexIndex;
      for (long i = cx - 1L; i <= cx + 1L; ++i)
      {
        for (long j = cy - 1L; j <= cy + 1L; ++j)
        {
          List<int> bucket;
          if (this._planta.TryGetValue((i, j), out bucket))
          {
            foreach (int index in bucket)
            {
              Vertex3D other = this._vertices[index];
              if ((other.X - origin.X) * (other.X - origin.X) + (other.Y - origin.Y) * (other.Y - origin.Y) <= tolSq)
              {
                if (other.Z < this._vertices[lowest].Z)
                  lowest = index;
              }
            }
          }
        }
      }
      return lowest;
    }

    private static void AddToCell<T>(Dictionary<T, List<int>> cells, T key, int index)
    {
      List<int> bucket;
      if (!cells.TryGetValue(key, out bucket))
        cells[key] = bucket = new List<int>(2);
      bucket.Add(index);
    }
  }
}
