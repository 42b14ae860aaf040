/*
 * Stores a triangulated terrain as parallel vertex coordinate arrays plus a flat index array
 * holding three vertex indices per triangle. The constructor also derives per-triangle plane
 * coefficients, the bounding box and a uniform grid index. Meshes come from FromPoints (a triangle
 * soup whose vertices are welded), FromScatteredPoints (deduplicate, then triangulate),
 * Deserialize or CreateWithParents, and every path goes through the same constructor. Point
 * queries run FindTriangleAt, then the grid cell, then BarycentricMargin; InterpolateZ and
 * Contains build on that, and MaxZInRect on TrianglesInRect. Nothing is mutated after
 * construction, and the arrays passed in are kept as given, not copied.
 */
using System;
using System.Collections.Generic;
using App.Resources;

namespace Addin.BrickPlacement
{
	public sealed class TriangleMesh2
	{
		/// <summary>
		/// The parents array is stored as is; ParentOf indexes it by triangle, so it needs an entry
		/// for every triangle.
		/// </summary>
		internal static TriangleMesh2 CreateWithParents(double[] x, double[] y, double[] z, int[] triangles, int[] parents)
		{
			return new TriangleMesh2(x, y, z, triangles, parents);
		}

		/// <summary>
		/// True only for meshes made by CreateWithParents, because every other path passes null for
		/// the parents.
		/// </summary>
		public bool EsRefinado
		{
			get
			{
				return this._padre != null;
			}
		}

		/// <summary>
		/// Returns -1 for every triangle of a mesh without parents, and otherwise the stored entry
		/// unchecked.
		/// </summary>
		public int ParentOf(int triangle)
		{
			if (this._padre == null)
			{
				return -1;
			}
			return this._padre[triangle];
		}

		/// <summary>
		/// Pads the bounding-box test in FindTriangleAt, so points a hair outside the extents still
		/// reach the grid.
		/// </summary>
		private const double TolBaricentrica = 1E-09;

		private readonly double[] _x;

		private readonly double[] _y;

		private readonly double[] _z;

		/// <summary>
		/// Triangle i uses entries 3i, 3i+1 and 3i+2; integer division ignores any trailing one or
		/// two entries.
		/// </summary>
		private readonly int[] _t;

		/// <summary>
		/// With _b and _c, holds the coefficients that InterpolateZ evaluates as a*x + b*y + c.
		/// </summary>
		private readonly double[] _a;

		private readonly double[] _b;

		private readonly double[] _c;

		/// <summary>
		/// Side length of the square grid cells; with _nx and _ny it maps a point to a cell index
		/// row * _nx + column.
		/// </summary>
		private double _celda;

		private int _nx;

		private int _ny;
		/// <summary>
		/// Compressed cell lists: the triangles of cell k are _triCelda from _inicioCelda[k] up to,
		/// but not including, _inicioCelda[k+1], so _inicioCelda has _nx*_ny+1 entries.
		/// </summary>
		private int[] _inicioCelda = Array.Empty<int>();
		private int[] _triCelda = Array.Empty<int>();

		private readonly int[] _padre;

		private TriangleMesh2(double[] x, double[] y, double[] z, int[] triangles, int[] parents = null)
		{
			this._x = x;
			this._y = y;
			this._z = z;
			this._t = triangles;
			this._padre = parents;
			int triangleCount = triangles.Length / 3;
			this._a = new double[triangleCount];
			this._b = new double[triangleCount];
			this._c = new double[triangleCount];
			for (int i = 0; i < triangleCount; i++)
			{
				int v0 = triangles[3 * i];
				int v1 = triangles[3 * i + 1];
				int v2 = triangles[3 * i + 2];
				PlaneSolver.SolvePlane(x[v0], y[v0], z[v0], x[v1], y[v1], z[v1], x[v2], y[v2], z[v2], out this._a[i], out this._b[i], out this._c[i]);
			}
			// The bounds start at infinities so the first vertex sets them, and they cover every
			// vertex, even ones no triangle uses.
			this.MinZ = (this.MinY = (this.MinX = double.PositiveInfinity));
			this.MaxZ = (this.MaxY = (this.MaxX = double.NegativeInfinity));
			for (int j = 0; j < x.Length; j++)
			{
				this.MinX = Math.Min(this.MinX, x[j]);
				this.MaxX = Math.Max(this.MaxX, x[j]);
				this.MinY = Math.Min(this.MinY, y[j]);
				this.MaxY = Math.Max(this.MaxY, y[j]);
				this.MinZ = Math.Min(this.MinZ, z[j]);
				this.MaxZ = Math.Max(this.MaxZ, z[j]);
			}
			// Must run last, because the grid is sized and addressed from the bounds set above.
			this.BuildGrid();
		}

		public int CantidadVertices
		{
			get
			{
				return this._x.Length;
			}
		}

		public int CantidadTriangulos
		{
			get
			{
				return this._t.Length / 3;
			}
		}

		public double MinX { get; }

		public double MinY { get; }

		public double MaxX { get; }

		public double MaxY { get; }

		public double MinZ { get; }

		public double MaxZ { get; }

		public Vertex3D VertexAt(int index)
		{
			return new Vertex3D(this._x[index], this._y[index], this._z[index]);
		}

		public void GetTriangleVertices(int triangle, out int v0, out int v1, out int v2)
		{
			v0 = this._t[3 * triangle];
			v1 = this._t[3 * triangle + 1];
			v2 = this._t[3 * triangle + 2];
		}

		public void GetPlane(int triangle, out double a, out double b, out double c)
		{
			a = this._a[triangle];
			b = this._b[triangle];
			c = this._c[triangle];
		}

		/// <summary>
		/// Sums the projected plan areas and recomputes them on every read.
		/// </summary>
		public double AreaPlanta
		{
			get
			{
				double total = 0.0;
				for (int i = 0; i < this.CantidadTriangulos; i++)
				{
					total += this.TriangleArea(i);
				}
				return total;
			}
		}

		/// <summary>
		/// Half the absolute 2D cross product, so winding does not matter; for (0,0), (2,0) and
		/// (0,3) it gives |2*3 - 0*0| / 2 = 3.
		/// </summary>
		public double TriangleArea(int triangle)
		{
			int v0 = this._t[3 * triangle];
			int v1 = this._t[3 * triangle + 1];
			int v2 = this._t[3 * triangle + 2];
			return Math.Abs((this._x[v1] - this._x[v0]) * (this._y[v2] - this._y[v0]) - (this._x[v2] - this._x[v0]) * (this._y[v1] - this._y[v0])) / 2.0;
		}

		/// <summary>
		/// Each run of three consecutive points is one triangle, and one or two trailing points are
		/// ignored. Corners are welded through MergeVertex. A triangle is dropped when two of its
		/// corners weld together or when its doubled plan area is under 1e-12.
		/// </summary>
		public static TriangleMesh2 FromPoints(IReadOnlyList<Vertex3D> points, double tolerance = 1E-06)
		{
			VertexMergeState state;
			state.tolerancia = tolerance;
			state.mapa = new Dictionary<ValueTuple<long, long, long>, int>();
			state.pointsX = new List<double>();
			state.pointsY = new List<double>();
			state.pointsZ = new List<double>();
			List<int> triangles = new List<int>(points.Count);
			for (int i = 0; i + 2 < points.Count; i += 3)
			{
				int v0 = TriangleMesh2.MergeVertex(points[i], ref state);
				int v1 = TriangleMesh2.MergeVertex(points[i + 1], ref state);
				int v2 = TriangleMesh2.MergeVertex(points[i + 2], ref state);
				if (v0 != v1 && v1 != v2 && v0 != v2)
				{
					double cross = (state.pointsX[v1] - state.pointsX[v0]) * (state.pointsY[v2] - state.pointsY[v0]) - (state.pointsX[v2] - state.pointsX[v0]) * (state.pointsY[v1] - state.pointsY[v0]);
					if (Math.Abs(cross) >= 1E-12)
					{
						triangles.Add(v0);
						triangles.Add(v1);
						triangles.Add(v2);
					}
				}
			}
			return new TriangleMesh2(state.pointsX.ToArray(), state.pointsY.ToArray(), state.pointsZ.ToArray(), triangles.ToArray(), null);
		}

		/// <summary>
		/// Removes NaN points and points within tolerance in plan, then triangulates x and y only;
		/// z is just carried along. Vertices that no triangle uses remain in the arrays and still
		/// widen the bounds.
		/// </summary>
		public static TriangleMesh2 FromScatteredPoints(IReadOnlyList<Vertex3D> points, double tolerance = 0.0001)
		{
			List<Vertex3D> unique = TriangleMesh2.DeduplicatePoints(points, tolerance);
			double[] xs = new double[unique.Count];
			double[] ys = new double[unique.Count];
			double[] zs = new double[unique.Count];
			for (int i = 0; i < unique.Count; i++)
			{
				xs[i] = unique[i].X;
				ys[i] = unique[i].Y;
				zs[i] = unique[i].Z;
			}
			DelaunayTriangulator triangulator = new DelaunayTriangulator(xs, ys);
			List<int> triangles = new List<int>(triangulator.Triangulos.Length);
			for (int j = 0; j + 2 < triangulator.Triangulos.Length; j += 3)
			{
				int v0 = triangulator.Triangulos[j];
				int v1 = triangulator.Triangulos[j + 1];
				int v2 = triangulator.Triangulos[j + 2];
				// Drops near-collinear output triangles, using the same threshold as FromPoints.
				double cross = (xs[v1] - xs[v0]) * (ys[v2] - ys[v0]) - (xs[v2] - xs[v0]) * (ys[v1] - ys[v0]);
				if (Math.Abs(cross) >= 1E-12)
				{
					triangles.Add(v0);
					triangles.Add(v1);
					triangles.Add(v2);
				}
			}
			return new TriangleMesh2(xs, ys, zs, triangles.ToArray(), null);
		}

		/// <summary>
		/// Compares only X and Y, so points differing only in Z count as duplicates, and the first
		/// one wins. Buckets are tolerance-sized, so any match lies in the 3x3 block around the
		/// point's cell; at tolerance 0.1, (0.25, 0.31) falls in cell (2,3) and checks x cells 1..3
		/// and y cells 2..4. The distance test is strict, so a point exactly tolerance away is
		/// kept.
		/// </summary>
		public static List<Vertex3D> DeduplicatePoints(IReadOnlyList<Vertex3D> points, double tolerance)
		{
			List<Vertex3D> result = new List<Vertex3D>(points.Count);
			Dictionary<ValueTuple<long, long>, List<int>> buckets = new Dictionary<ValueTuple<long, long>, List<int>>();
			double toleranceSquared = tolerance * tolerance;
			foreach (Vertex3D point in points)
			{
				if (!double.IsNaN(point.X) && !double.IsNaN(point.Y) && !double.IsNaN(point.Z))
				{
					// Floor rather than truncation keeps negative coordinates in cells like -1
					// instead of folding them into cell 0.
					long cellX = (long)Math.Floor(point.X / tolerance);
					long cellY = (long)Math.Floor(point.Y / tolerance);
					bool duplicate = false;
					for (long cx = cellX - 1L; cx <= cellX + 1L && !duplicate; cx += 1L)
					{
						for (long cy = cellY - 1L; cy <= cellY + 1L && !duplicate; cy += 1L)
						{
							List<int> neighbours;
							if (buckets.TryGetValue(new ValueTuple<long, long>(cx, cy), out neighbours))
							{
								foreach (int index in neighbours)
								{
									double dx = result[index].X - point.X;
									double dy = result[index].Y - point.Y;
									if (dx * dx + dy * dy < toleranceSquared)
									{
										duplicate = true;
										break;
									}
								}
							}
						}
					}
					if (!duplicate)
					{
						List<int> bucket;
						if (!buckets.TryGetValue(new ValueTuple<long, long>(cellX, cellY), out bucket))
						{
							bucket = new List<int>(2);
							buckets[new ValueTuple<long, long>(cellX, cellY)] = bucket;
						}
						// The index is taken before Add, so it equals the position the point gets
						// in result.
						bucket.Add(result.Count);
						result.Add(point);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Writes a header line, the vertex count, one "x y z" line per vertex, the triangle count
		/// and one index triple per line, all with '\n' and invariant culture to match Deserialize.
		/// Parent links are not written, so a reloaded mesh is never refined.
		/// </summary>
		public string Serialize()
		{
			System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(this._x.Length * 30 + this._t.Length * 6);
			stringBuilder.Append(StringTable.GetString4929()).Append(this._x.Length.ToString(invariantCulture)).Append('\n');
			for (int i = 0; i < this._x.Length; i++)
			{
				stringBuilder.Append(this._x[i].ToString(StringTable.GetCachedString1201(), invariantCulture)).Append(' ').Append(this._y[i].ToString(StringTable.GetCachedString1201(), invariantCulture)).Append(' ').Append(this._z[i].ToString(StringTable.GetCachedString1201(), invariantCulture)).Append('\n');
			}
			stringBuilder.Append((this._t.Length / 3).ToString(invariantCulture)).Append('\n');
			for (int j = 0; j < this._t.Length; j += 3)
			{
				stringBuilder.Append(this._t[j].ToString(invariantCulture)).Append(' ').Append(this._t[j + 1].ToString(invariantCulture)).Append(' ').Append(this._t[j + 2].ToString(invariantCulture)).Append('\n');
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Returns null for null or empty text, fewer than three lines or a first line not exactly
		/// equal to the expected header. It also returns null on parse errors or missing lines.
		/// Indices beyond the vertex count fail inside the constructor, which is still within the
		/// try, so they also give null. Lines after the last triangle are ignored.
		/// </summary>
		public static TriangleMesh2 Deserialize(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return null;
			}
			System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;
			string[] lines = text.Split(new char[]
			{
				'\n'
			});
			if (lines.Length < 3 || lines[0] != StringTable.GetString4930())
			{
				return null;
			}
			try
			{
				int vertexCount = int.Parse(lines[1], invariantCulture);
				double[] xs = new double[vertexCount];
				double[] ys = new double[vertexCount];
				double[] zs = new double[vertexCount];
				for (int i = 0; i < vertexCount; i++)
				{
					string[] parts = lines[2 + i].Split(new char[]
					{
						' '
					});
					xs[i] = double.Parse(parts[0], invariantCulture);
					ys[i] = double.Parse(parts[1], invariantCulture);
					zs[i] = double.Parse(parts[2], invariantCulture);
				}
				int triangleCount = int.Parse(lines[2 + vertexCount], invariantCulture);
				int[] triangles = new int[triangleCount * 3];
				for (int j = 0; j < triangleCount; j++)
				{
					string[] parts = lines[3 + vertexCount + j].Split(new char[]
					{
						' '
					});
					triangles[3 * j] = int.Parse(parts[0], invariantCulture);
					triangles[3 * j + 1] = int.Parse(parts[1], invariantCulture);
					triangles[3 * j + 2] = int.Parse(parts[2], invariantCulture);
				}
				return new TriangleMesh2(xs, ys, zs, triangles, null);
			}
			catch (FormatException)
			{
			}
			catch (IndexOutOfRangeException)
			{
			}
			catch (OverflowException)
			{
			}
			return null;
		}

		public bool Contains(double x, double y)
		{
			return this.FindTriangleAt(x, y) >= 0;
		}

		/// <summary>
		/// NaN when the point hits no triangle; otherwise the containing triangle's plane is
		/// evaluated at (x, y).
		/// </summary>
		public double InterpolateZ(double x, double y)
		{
			int triangle = this.FindTriangleAt(x, y);
			if (triangle < 0)
			{
				return double.NaN;
			}
			return this._a[triangle] * x + this._b[triangle] * y + this._c[triangle];
		}

		/// <summary>
		/// Only the point's own grid cell is scanned. The first triangle with a margin of at least
		/// -1e-9 is returned, so a point on a shared edge gets whichever triangle is listed first.
		/// Otherwise the closest near miss is kept. Clamping maps a point on MaxX into the last
		/// column: with extents 0..10 and _celda 2.5, x = 10 gives 4, clamped to 3.
		/// </summary>
		public int FindTriangleAt(double x, double y)
		{
			if (this._t.Length == 0 || x < this.MinX - TolBaricentrica || x > this.MaxX + TolBaricentrica || y < this.MinY - TolBaricentrica || y > this.MaxY + TolBaricentrica)
			{
				return -1;
			}
			int column = Math.Min(this._nx - 1, Math.Max(0, (int)((x - this.MinX) / this._celda)));
			int row = Math.Min(this._ny - 1, Math.Max(0, (int)((y - this.MinY) / this._celda)));
			int cell = row * this._nx + column;
			int result = -1;
			double bestMargin = double.NegativeInfinity;
			for (int i = this._inicioCelda[cell]; i < this._inicioCelda[cell + 1]; i++)
			{
				int triangle = this._triCelda[i];
				double margin = this.BarycentricMargin(triangle, x, y);
				if (margin >= -1E-09)
				{
					return triangle;
				}
				if (margin > bestMargin)
				{
					bestMargin = margin;
					result = triangle;
				}
			}
			// The best miss is returned only if its margin is above -1e-6; an empty cell leaves
			// bestMargin at negative infinity, so it gives -1.
			if (bestMargin <= -1E-06)
			{
				return -1;
			}
			return result;
		}

		/// <summary>
		/// Candidates are the triangles listed in the grid cells the rectangle overlaps. Those
		/// lists come from triangle bounding boxes, so the result can include triangles that do not
		/// touch the rectangle. The HashSet removes repeats, since one triangle can sit in several
		/// cells.
		/// </summary>
		public List<int> TrianglesInRect(double minX, double minY, double maxX, double maxY)
		{
			List<int> result = new List<int>();
			if (this._t.Length == 0 || maxX < this.MinX || minX > this.MaxX || maxY < this.MinY || minY > this.MaxY)
			{
				return result;
			}
			int firstColumn = Math.Max(0, (int)((minX - this.MinX) / this._celda));
			int lastColumn = Math.Min(this._nx - 1, (int)((maxX - this.MinX) / this._celda));
			int firstRow = Math.Max(0, (int)((minY - this.MinY) / this._celda));
			int lastRow = Math.Min(this._ny - 1, (int)((maxY - this.MinY) / this._celda));
			HashSet<int> seen = new HashSet<int>();
			for (int row = firstRow; row <= lastRow; row++)
			{
				for (int column = firstColumn; column <= lastColumn; column++)
				{
					int cell = row * this._nx + column;
					for (int k = this._inicioCelda[cell]; k < this._inicioCelda[cell + 1]; k++)
					{
						if (seen.Add(this._triCelda[k]))
						{
							result.Add(this._triCelda[k]);
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Takes the highest vertex of every candidate triangle, including vertices outside the
		/// rectangle, and returns NaN when there are no candidates.
		/// </summary>
		public double MaxZInRect(double minX, double minY, double maxX, double maxY)
		{
			double maxZ = double.NaN;
			foreach (int triangle in this.TrianglesInRect(minX, minY, maxX, maxY))
			{
				for (int i = 0; i < 3; i++)
				{
					double z = this._z[this._t[3 * triangle + i]];
					if (double.IsNaN(maxZ) || z > maxZ)
					{
						maxZ = z;
					}
				}
			}
			return maxZ;
		}

		/// <summary>
		/// Each edge is keyed by its sorted vertex pair, so winding is ignored. Edges used by
		/// exactly one triangle are returned, in dictionary order.
		/// </summary>
		public List<ValueTuple<int, int>> FindBoundaryEdges()
		{
			Dictionary<ValueTuple<int, int>, int> edgeCounts = new Dictionary<ValueTuple<int, int>, int>();
			for (int i = 0; i < this.CantidadTriangulos; i++)
			{
				for (int j = 0; j < 3; j++)
				{
					int from = this._t[3 * i + j];
					int to = this._t[3 * i + (j + 1) % 3];
					ValueTuple<int, int> key = (from < to) ? new ValueTuple<int, int>(from, to) : new ValueTuple<int, int>(to, from);
					int count;
					edgeCounts[key] = (edgeCounts.TryGetValue(key, out count) ? (count + 1) : 1);
				}
			}
			List<ValueTuple<int, int>> list = new List<ValueTuple<int, int>>();
			foreach (KeyValuePair<ValueTuple<int, int>, int> keyValuePair in edgeCounts)
			{
				if (keyValuePair.Value == 1)
				{
					list.Add(keyValuePair.Key);
				}
			}
			return list;
		}

		/// <summary>
		/// Returns the smallest barycentric coordinate scaled by the square root of the doubled
		/// area, so triangles of different sizes compare on a similar scale. For (0,0), (1,0) and
		/// (0,1), the denominator is 1 and (0.25, 0.25) gives l = 0.5, 0.25 and 0.25, a margin of
		/// 0.25. Degenerate triangles give negative infinity, so they are never chosen.
		/// </summary>
		private double BarycentricMargin(int triangle, double x, double y)
		{
			int v0 = this._t[3 * triangle];
			int v1 = this._t[3 * triangle + 1];
			int v2 = this._t[3 * triangle + 2];
			double x0 = this._x[v0];
			double y0 = this._y[v0];
			double x1 = this._x[v1];
			double y1 = this._y[v1];
			double x2 = this._x[v2];
			double y2 = this._y[v2];
			double denominator = (y1 - y2) * (x0 - x2) + (x2 - x1) * (y0 - y2);
			if (Math.Abs(denominator) < 1E-18)
			{
				return double.NegativeInfinity;
			}
			double l0 = ((y1 - y2) * (x - x2) + (x2 - x1) * (y - y2)) / denominator;
			double l1 = ((y2 - y0) * (x - x2) + (x0 - x2) * (y - y2)) / denominator;
			double l2 = 1.0 - l0 - l1;
			double scale = Math.Sqrt(Math.Abs(denominator));
			return Math.Min(l0, Math.Min(l1, l2)) * scale;
		}

		/// <summary>
		/// Builds the cell lists with a two-pass counting sort: count per cell, prefix-sum into
		/// start offsets, then fill. An empty mesh gets one cell with start offsets {0, 0}.
		/// </summary>
		private void BuildGrid()
		{
			GridBuilder builder = new GridBuilder();
			builder.owner = this;
			int triangleCount = this.CantidadTriangulos;
			if (triangleCount == 0)
			{
				this._celda = 1.0;
				this._nx = (this._ny = 1);
				this._inicioCelda = new int[2];
				return;
			}
			double width = Math.Max(this.MaxX - this.MinX, 1E-06);
			double height = Math.Max(this.MaxY - this.MinY, 1E-06);
			// Aims for cells 1.5 times the side of the average triangle area. For a 100 x 50 box
			// and 200 triangles, sqrt(5000/200) * 1.5 = 7.5, which gives 14 x 7 cells.
			this._celda = Math.Max(Math.Sqrt(width * height / (double)triangleCount) * 1.5, 0.0001);
			this._nx = Math.Max(1, Math.Min(2048, (int)Math.Ceiling(width / this._celda)));
			this._ny = Math.Max(1, Math.Min(2048, (int)Math.Ceiling(height / this._celda)));
			// Grows the cell size so the capped or rounded grid still covers the whole box; in the
			// example it becomes max(100/14, 50/7) ≈ 7.143.
			this._celda = Math.Max(width / (double)this._nx, height / (double)this._ny);
			builder.cuenta = new int[this._nx * this._ny + 1];
			this.ForEachTriangleCell(new Action<int, int>(builder.CountCell));
			for (int i = 1; i < builder.cuenta.Length; i++)
			{
				builder.cuenta[i] += builder.cuenta[i - 1];
			}
			this._inicioCelda = builder.cuenta;
			this._triCelda = new int[builder.cuenta[builder.cuenta.Length - 1]];
			// Fills through a copy, because cuenta has become _inicioCelda and must keep the start
			// offsets.
			builder.cursor = (int[])builder.cuenta.Clone();
			this.ForEachTriangleCell(new Action<int, int>(builder.FillCell));
		}

		/// <summary>
		/// Visits every cell covered by each triangle's bounding box. Both grid passes use this
		/// same walk, which keeps the counts and the fills in exact agreement.
		/// </summary>
		private void ForEachTriangleCell(Action<int, int> action)
		{
			for (int i = 0; i < this.CantidadTriangulos; i++)
			{
				int v0 = this._t[3 * i];
				int v1 = this._t[3 * i + 1];
				int v2 = this._t[3 * i + 2];
				double minX = Math.Min(this._x[v0], Math.Min(this._x[v1], this._x[v2]));
				double maxX = Math.Max(this._x[v0], Math.Max(this._x[v1], this._x[v2]));
				double minY = Math.Min(this._y[v0], Math.Min(this._y[v1], this._y[v2]));
				double maxY = Math.Max(this._y[v0], Math.Max(this._y[v1], this._y[v2]));
				int firstColumn = Math.Max(0, (int)((minX - this.MinX) / this._celda));
				int lastColumn = Math.Min(this._nx - 1, (int)((maxX - this.MinX) / this._celda));
				int firstRow = Math.Max(0, (int)((minY - this.MinY) / this._celda));
				int lastRow = Math.Min(this._ny - 1, (int)((maxY - this.MinY) / this._celda));
				for (int row = firstRow; row <= lastRow; row++)
				{
					for (int column = firstColumn; column <= lastColumn; column++)
					{
						action(row * this._nx + column, i);
					}
				}
			}
		}

		/// <summary>
		/// Welds points whose X, Y and Z round to the same multiple of the tolerance, and the first
		/// one keeps its exact coordinates. With tolerance 1e-6, x = 4e-7 rounds to 0 and 6e-7 to
		/// 1, so close points on either side of a rounding boundary stay separate.
		/// </summary>
		private static int MergeVertex(Vertex3D point, ref VertexMergeState state)
		{
			ValueTuple<long, long, long> key = new ValueTuple<long, long, long>((long)Math.Round(point.X / state.tolerancia), (long)Math.Round(point.Y / state.tolerancia), (long)Math.Round(point.Z / state.tolerancia));
			int index;
			if (state.mapa.TryGetValue(key, out index))
			{
				return index;
			}
			index = state.pointsX.Count;
			state.pointsX.Add(point.X);
			state.pointsY.Add(point.Y);
			state.pointsZ.Add(point.Z);
			state.mapa[key] = index;
			return index;
		}

		private sealed class GridBuilder
		{
			internal void CountCell(int cell, int triangle)
			{
				// Counts go into the slot after the cell, so after the prefix sum cuenta[cell]
				// holds that cell's start offset.
				this.cuenta[cell + 1]++;
			}

			internal void FillCell(int cell, int triangle)
			{
				this.owner._triCelda[this.cursor[cell]++] = triangle;
			}

			public int[] cuenta;

			public TriangleMesh2 owner;

			public int[] cursor;
		}

		/// <summary>
		/// Passed by ref so that every MergeVertex call updates the same dictionary and lists.
		/// </summary>
		private struct VertexMergeState
		{
			public double tolerancia;

			public Dictionary<ValueTuple<long, long, long>, int> mapa;

			public List<double> pointsX;

			public List<double> pointsY;

			public List<double> pointsZ;
		}
	}
}
