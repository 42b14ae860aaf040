/*
 * Fits z = j·x + k·y + l through the three points (a,b,c), (d,e,f) and (g,h,i) by Cramer's rule;
 * when they are nearly collinear in plan it returns false with a flat plane at their mean height.
 */
using System;

namespace Addin.BrickPlacement;

internal static class PlaneSolver
{
  public static bool SolvePlane(
    double a,
    double b,
    double c,
    double d,
    double e,
    double f,
    double g,
    double h,
    double i,
    out double j,
    out double k,
    out double l)
  {
    double det = (d - a) * (h - b) - (g - a) * (e - b);
    if (Math.Abs(det) < 1E-14)
    {
      j = k = 0.0;
      l = (c + f + i) / 3.0;
      return false;
    }
    j = ((f - c) * (h - b) - (i - c) * (e - b)) / det;
    k = ((d - a) * (i - c) - (g - a) * (f - c)) / det;
    l = c - j * a - k * b;
    return true;
  }
}
