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
  /// entries of b beyond a.Count are ignored.
  /// </summary>
  public Polygon2D(IReadOnlyList<double> a, IReadOnlyList<double> b)
  {
    List<double> doubleList1 = new List<double>(a.Count);
    List<double> doubleList2 = new List<double>(b.Count);
    for (int index = 0; index < a.Count; ++index)
    {
      if (doubleList1.Count <= 0 || Math.Abs(a[index] - doubleList1[doubleList1.Count - 1]) >= 1E-07 || Math.Abs(b[index] - doubleList2[doubleList2.Count - 1]) >= 1E-07)
      {
        doubleList1.Add(a[index]);
        doubleList2.Add(b[index]);
      }
    }
    // Strips closing points that coincide with the first one, so an explicitly closed input
    // (0,0),(1,0),(1,1),(0,0) keeps only three vertices.
    while (doubleList1.Count > 1 && Math.Abs(doubleList1[0] - doubleList1[doubleList1.Count - 1]) < 1E-07 && Math.Abs(doubleList2[0] - doubleList2[doubleList2.Count - 1]) < 1E-07)
    {
      List<double> doubleList3;
      List<double> doubleList4;
      int index1 = (doubleList3 = doubleList1).Count - 1;
      doubleList3.RemoveAt(index1);
      int index2 = (doubleList4 = doubleList2).Count - 1;
      doubleList4.RemoveAt(index2);
    }
    // Reversing both lists makes the stored order have non-negative signed area, whatever
    // direction the caller supplied.
    if (Polygon2D.ComputeSignedArea((IReadOnlyList<double>) doubleList1, (IReadOnlyList<double>) doubleList2) < 0.0)
    {
      doubleList1.Reverse();
      doubleList2.Reverse();
    }
    this._x = doubleList1.ToArray();
    this._y = doubleList2.ToArray();
    // With no vertices left the minimums stay at +infinity and the maximums at -infinity, so
    // ContainsPoint returns false for every point.
    double positiveInfinity1;
    this._minY = positiveInfinity1 = double.PositiveInfinity;
    this._minX = positiveInfinity1;
    double positiveInfinity2;
    this._maxY = positiveInfinity2 = double.NegativeInfinity;
    this._maxX = positiveInfinity2;
    for (int index = 0; index < this._x.Length; ++index)
    {
      this._minX = Math.Min(this.MinX, this._x[index]);
      this._minY = Math.Min(this.MinY, this._y[index]);
      this._maxX = Math.Max(this.MaxX, this._x[index]);
      this._maxY = Math.Max(this.MaxY, this._y[index]);
    }
  }

  /// <summary>
  /// Corners go (a,b),(c,b),(c,d),(a,d); if c &lt; a or d &lt; b that runs clockwise and the
  /// constructor reverses it.
  /// </summary>
  public static Polygon2D FromRectangle(double a, double b, double c, double d)
  {
    return new Polygon2D((IReadOnlyList<double>) new double[4]
    {
      a,
      c,
      c,
      a
    }, (IReadOnlyList<double>) new double[4]
    {
      b,
      b,
      d,
      d
    });
  }

  public int Cantidad => this._x.Length;

  public double GetVertexX(int a) => this._x[a];

  public double GetVertexY(int a) => this._y[a];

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
    get => Math.Abs(Polygon2D.ComputeSignedArea((IReadOnlyList<double>) this._x, (IReadOnlyList<double>) this._y));
  }

  public double Perimetro
  {
    get
    {
      double perimetro = 0.0;
      for (int index = 0; index < this._x.Length; ++index)
      {
        int num = (index + 1) % this._x.Length;
        perimetro += Math.Sqrt(Polygon2D.Square(this._x[num] - this._x[index]) + Polygon2D.Square(this._y[num] - this._y[index]));
      }
      return perimetro;
    }
  }

  /// <summary>
  /// Even-odd ray test: counts the edges crossed by a ray from the point in the +X direction, and
  /// an odd count means inside.
  /// </summary>
  public bool ContainsPoint(double a, double b)
  {
    if (a < this.MinX || a > this.MaxX || b < this.MinY || b > this.MaxY)
      return false;
    bool flag = false;
    int index1 = 0;
    int index2 = this._x.Length - 1;
    for (; index1 < this._x.Length; index2 = index1++)
    {
      // The first test requires the edge to straddle the line y = b, which also means the division
      // never runs on a horizontal edge.
      if (this._y[index1] > b != this._y[index2] > b && a < (this._x[index2] - this._x[index1]) * (b - this._y[index1]) / (this._y[index2] - this._y[index1]) + this._x[index1])
        flag = !flag;
    }
    return flag;
  }

  /// <summary>
  /// Returns the shortest distance from (a,b) to any edge and writes the nearest boundary point to
  /// c and d; an empty polygon throws because vertex 0 is read.
  /// </summary>
  public double DistanceToBoundary(double a, double b, out double c, out double d)
  {
    double num1 = double.PositiveInfinity;
    c = this._x[0];
    d = this._y[0];
    for (int index = 0; index < this._x.Length; ++index)
    {
      int num2 = (index + 1) % this._x.Length;
      double num3 = this._x[index];
      double num4 = this._y[index];
      double num5 = this._x[num2] - num3;
      double num6 = this._y[num2] - num4;
      double num7 = num5 * num5 + num6 * num6;
      // Projects the point onto the edge as a parameter t clamped to [0,1], and a zero-length edge
      // uses its start vertex. Example: edge (0,0)-(2,0) with point (3,1) gives t = 1.5, clamped
      // to 1, so the nearest point is (2,0) at squared distance 2.
      double num8 = num7 <= 0.0 ? 0.0 : ((a - num3) * num5 + (b - num4) * num6) / num7;
      if (num8 < 0.0)
        num8 = 0.0;
      else if (num8 > 1.0)
        num8 = 1.0;
      double num9 = num3 + num8 * num5;
      double num10 = num4 + num8 * num6;
      double num11 = Polygon2D.Square(a - num9) + Polygon2D.Square(b - num10);
      if (num11 < num1)
      {
        num1 = num11;
        c = num9;
        d = num10;
      }
    }
    return Math.Sqrt(num1);
  }

  public double SignedDistanceToBoundary(double a, double b, out double c, out double d)
  {
    double num = this.DistanceToBoundary(a, b, out c, out d);
    // Negative inside, positive outside or on a miss of the ray test, using the same magnitude as
    // DistanceToBoundary.
    return this.ContainsPoint(a, b) ? -num : num;
  }

  /// <summary>
  /// Shoelace sum, positive for counter-clockwise order with Y up. For the square
  /// (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1, 0, so the sum 2 gives area 1.
  /// </summary>
  public static double ComputeSignedArea(IReadOnlyList<double> a, IReadOnlyList<double> b)
  {
    double num1 = 0.0;
    int count = a.Count;
    for (int index = 0; index < count; ++index)
    {
      int num2 = (index + 1) % count;
      num1 += a[index] * b[num2] - a[num2] * b[index];
    }
    return num1 / 2.0;
  }

  private static double Square(double a) => a * a;
}
