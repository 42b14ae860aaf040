/*
 * Builds a plan polygon from parallel X and Y coordinate lists and answers measurement and point
 * queries on it. The constructor first cleans the points. It drops consecutive near-duplicates and
 * strips trailing points that repeat the first one. It then reverses the order when the signed
 * area is negative, so the stored vertices always have non-negative signed area and the polygon is
 * implicitly closed. Area, perimeter, containment and distance all walk the stored arrays and wrap
 * from the last vertex back to the first. The bounding box is computed once in the constructor and
 * lets ContainsPoint reject far points early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Addin.BrickPlacement;

public sealed class Polygon2D
{
  private readonly double[] _x;
  private readonly double[] _y;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly double _minX;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly double _minY;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly double _maxX;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly double _maxY;

  /// <summary>
  /// A point is skipped when it lies within 1E-07 of the previously kept point on both axes;
  /// entries of ys beyond xs.Count are ignored.
  /// </summary>
  public Polygon2D(IReadOnlyList<double> xs, IReadOnlyList<double> ys)
  {
    List<double> keptX = new List<double>(xs.Count);
    List<double> keptY = new List<double>(ys.Count);
    for (int index = 0; index < xs.Count; ++index)
    {
      if (keptX.Count <= 0 || Math.Abs(xs[index] - keptX[keptX.Count - 1]) >= 1E-07 || Math.Abs(ys[index] - keptY[keptY.Count - 1]) >= 1E-07)
      {
        keptX.Add(xs[index]);
        keptY.Add(ys[index]);
      }
    }
    // Strips closing points that coincide with the first one, so an explicitly closed input
    // (0,0),(1,0),(1,1),(0,0) keeps only three vertices.
    while (keptX.Count > 1 && Math.Abs(keptX[0] - keptX[keptX.Count - 1]) < 1E-07 && Math.Abs(keptY[0] - keptY[keptY.Count - 1]) < 1E-07)
    {
      keptX.RemoveAt(keptX.Count - 1);
      keptY.RemoveAt(keptY.Count - 1);
    }
    // Reversing both lists makes the stored order have non-negative signed area, whatever
    // direction the caller supplied.
    if (Polygon2D.ComputeSignedArea(keptX, keptY) < 0.0)
    {
      keptX.Reverse();
      keptY.Reverse();
    }
    this._x = keptX.ToArray();
    this._y = keptY.ToArray();
    // With no vertices left the minimums stay at +infinity and the maximums at -infinity, so
    // ContainsPoint returns false for every point.
    this._minY = double.PositiveInfinity;
    this._minX = double.PositiveInfinity;
    this._maxY = double.NegativeInfinity;
    this._maxX = double.NegativeInfinity;
    for (int index = 0; index < this._x.Length; ++index)
    {
      this._minX = Math.Min(this.MinX, this._x[index]);
      this._minY = Math.Min(this.MinY, this._y[index]);
      this._maxX = Math.Max(this.MaxX, this._x[index]);
      this._maxY = Math.Max(this.MaxY, this._y[index]);
    }
  }

  /// <summary>
  /// Corners go (x0,y0),(x1,y0),(x1,y1),(x0,y1); if x1 &lt; x0 or y1 &lt; y0 that runs clockwise and the
  /// constructor reverses it.
  /// </summary>
  public static Polygon2D FromRectangle(double x0, double y0, double x1, double y1)
  {
    return new Polygon2D(new double[4]
    {
      x0,
      x1,
      x1,
      x0
    }, new double[4]
    {
      y0,
      y0,
      y1,
      y1
    });
  }

  public int Cantidad => this._x.Length;

  public double GetVertexX(int index) => this._x[index];

  public double GetVertexY(int index) => this._y[index];

  public double MinX => this._minX;

  public double MinY => this._minY;

  public double MaxX => this._maxX;

  public double MaxY => this._maxY;

  /// <summary>
  /// Needs at least three vertices and an area above 1E-06, so inputs that collapsed to a line or a
  /// point report false.
  /// </summary>
  public bool Valido => this._x.Length >= 3 && this.Area > 1E-06;

  public double Area
  {
    get => Math.Abs(Polygon2D.ComputeSignedArea(this._x, this._y));
  }

  public double Perimetro
  {
    get
    {
      double perimetro = 0.0;
      for (int index = 0; index < this._x.Length; ++index)
      {
        int next = (index + 1) % this._x.Length;
        perimetro += Math.Sqrt(Polygon2D.Square(this._x[next] - this._x[index]) + Polygon2D.Square(this._y[next] - this._y[index]));
      }
      return perimetro;
    }
  }

  /// <summary>
  /// Even-odd ray test: counts the edges crossed by a ray from the point in the +X direction, and
  /// an odd count means inside.
  /// </summary>
  public bool ContainsPoint(double x, double y)
  {
    if (x < this.MinX || x > this.MaxX || y < this.MinY || y > this.MaxY)
      return false;
    bool inside = false;
    int index1 = 0;
    int index2 = this._x.Length - 1;
    for (; index1 < this._x.Length; index2 = index1++)
    {
      // The first test requires the edge to straddle the line y = b, which also means the division
      // never runs on a horizontal edge.
      if (this._y[index1] > y != this._y[index2] > y && x < (this._x[index2] - this._x[index1]) * (y - this._y[index1]) / (this._y[index2] - this._y[index1]) + this._x[index1])
        inside = !inside;
    }
    return inside;
  }

  /// <summary>
  /// Returns the shortest distance from (x,y) to any edge and writes the nearest boundary point to
  /// nearestX and nearestY; an empty polygon throws because vertex 0 is read.
  /// </summary>
  public double DistanceToBoundary(double x, double y, out double nearestX, out double nearestY)
  {
    double minDistSq = double.PositiveInfinity;
    nearestX = this._x[0];
    nearestY = this._y[0];
    for (int index = 0; index < this._x.Length; ++index)
    {
      int next = (index + 1) % this._x.Length;
      double x0 = this._x[index];
      double y0 = this._y[index];
      double dx = this._x[next] - x0;
      double dy = this._y[next] - y0;
      double lengthSq = dx * dx + dy * dy;
      // Projects the point onto the edge as a parameter t clamped to [0,1], and a zero-length edge
      // uses its start vertex. Example: edge (0,0)-(2,0) with point (3,1) gives t = 1.5, clamped
      // to 1, so the nearest point is (2,0) at squared distance 2.
      double t = lengthSq <= 0.0 ? 0.0 : ((x - x0) * dx + (y - y0) * dy) / lengthSq;
      if (t < 0.0)
        t = 0.0;
      else if (t > 1.0)
        t = 1.0;
      double px = x0 + t * dx;
      double py = y0 + t * dy;
      double distSq = Polygon2D.Square(x - px) + Polygon2D.Square(y - py);
      if (distSq < minDistSq)
      {
        minDistSq = distSq;
        nearestX = px;
        nearestY = py;
      }
    }
    return Math.Sqrt(minDistSq);
  }

  public double SignedDistanceToBoundary(double x, double y, out double nearestX, out double nearestY)
  {
    double distance = this.DistanceToBoundary(x, y, out nearestX, out nearestY);
    // Negative inside, positive outside or on a miss of the ray test, using the same magnitude as
    // DistanceToBoundary.
    return this.ContainsPoint(x, y) ? -distance : distance;
  }

  /// <summary>
  /// Shoelace sum, positive for counter-clockwise order with Y up. For the square
  /// (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1, 0, so the sum 2 gives area 1.
  /// </summary>
  public static double ComputeSignedArea(IReadOnlyList<double> xs, IReadOnlyList<double> ys)
  {
    double sum = 0.0;
    int count = xs.Count;
    for (int index = 0; index < count; ++index)
    {
      int next = (index + 1) % count;
      sum += xs[index] * ys[next] - xs[next] * ys[index];
    }
    return sum / 2.0;
  }

  private static double Square(double a) => a * a;
}
