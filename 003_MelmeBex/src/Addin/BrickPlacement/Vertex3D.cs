/*
 * Immutable three-coordinate point used as a mesh vertex; the values given to the constructor
 * never change afterwards.
 */
using App.Resources;
using System.Diagnostics;

namespace Addin.BrickPlacement;

public readonly struct Vertex3D
{
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly double _x;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly double _y;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly double _z;

  public Vertex3D(double x, double y, double z)
  {
    this._x = x;
    this._y = y;
    this._z = z;
  }

  public double X => this._x;

  public double Y => this._y;

  public double Z => this._z;

  public override string ToString()
  {
    // The text comes from a format string held in the string table, filled with X, Y and Z in that
    // order.
    return string.Format(StringTable.GetString4928(), (object) this.X, (object) this.Y, (object) this.Z);
  }
}
