/*
 * Holds a square matrix of size Size as a dictionary keyed by (row, col) and accumulates
 * contributions through Add. SparseCGSolver reads it through Multiply and GetDiagonal,
 * SkylineSolver reads it through Size, Claves and Triplete, and ConstrainDofs imposes fixed DOFs
 * in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Services.IngEstruc.FEM
{
    /// <summary>
    /// Sparse matrix stored as Dictionary.
    /// Only stores non-zero entries — efficient for stiffness matrices.
    /// 
    /// [ADR-002] Stiffness matrices are inherently sparse: each node connects
    /// to only its neighbors. Dictionary storage is O(1) access.
    /// 
    /// Reference: Felippa, ASEN 5007, Lecture 2
    /// </summary>
    public sealed class SparseMatrix
    {
        public int Size { get; }

        private readonly Dictionary<(int row, int col), double> _data = new();

        public SparseMatrix(int n) => Size = n;

        public void Add(int row, int col, double val)
        {
            var key = (row, col);
            // An existing key always accumulates, even a tiny value, so a sum that cancels to zero
            // stays stored and counts in NNZ; only a new key with |val| ≤ 1e-20 is skipped.
            if (_data.TryGetValue(key, out double existing))
                _data[key] = existing + val;
            else if (Math.Abs(val) > 1e-20) // skip near-zero
                _data[key] = val;
        }

        /// <summary>Matrix-vector product: y = K * x</summary>
        public double[] Multiply(double[] x)
        {
            var result = new double[Size];
            // One pass over the stored entries, O(NNZ). x needs at least Size entries, and the
            // product uses exactly the entries stored, with no mirroring.
            foreach (var kv in _data)
                result[kv.Key.row] += kv.Value * x[kv.Key.col];
            return result;
        }

        public int NNZ => _data.Count;

        /// <summary>
        /// Diagonal PURA del ensamblado, sin rellenar con 1.0 los huecos: 0 si una fila no tiene
        /// término diagonal.
        /// </summary>
        public double GetDiagRaw(int i) =>
            _data.TryGetValue((i, i), out double d) ? d : 0.0;

        /// <summary>Apply Dirichlet BCs: zero rows/cols, set diagonal to diagValue</summary>
        public void ConstrainDofs(HashSet<int> dofs, double diagValue)
        {
            if (dofs.Count == 0) return;

            // Keys are collected first because a Dictionary can't be changed while it is being
            // enumerated.
            var keysToDelete = new List<(int, int)>();
            foreach (var kv in _data)
            {
                // An entry is removed when either index is constrained, which clears both the row
                // and the column; constraining DOF 2 removes (2,5) and (5,2) alike.
                if (dofs.Contains(kv.Key.row) || dofs.Contains(kv.Key.col))
                    keysToDelete.Add(kv.Key);
            }
            foreach (var k in keysToDelete) _data.Remove(k);

            // Each constrained DOF is left holding only diagValue on its diagonal.
            foreach (int d in dofs)
                _data[(d, d)] = diagValue;
        }

        /// <summary>
        /// Iteración sobre las claves (fila, columna) de los términos guardados.
        /// </summary>
        public IEnumerable<(int row, int col)> Claves()
        {
            // Enumerated lazily, so changing the matrix while a caller is still iterating throws.
            foreach (var kv in _data) yield return (kv.Key.row, kv.Key.col);
        }

        /// <summary>
        /// Iteración sobre los términos guardados como triplete (fila, columna, valor).
        /// </summary>
        public IEnumerable<(int row, int col, double val)> Triplete()
        {
            foreach (var kv in _data) yield return (kv.Key.row, kv.Key.col, kv.Value);
        }

        /// <summary>Get diagonal vector for preconditioning</summary>
        public double[] GetDiagonal()
        {
            var diag = new double[Size];
            // Rows without a stored diagonal default to 1.0, unlike GetDiagRaw, which returns 0
            // for them. A stored diagonal that summed to zero still comes back as 0.
            for (int i = 0; i < Size; i++) diag[i] = 1.0; // default for constrained
            foreach (var kv in _data)
                if (kv.Key.row == kv.Key.col)
                    diag[kv.Key.row] = kv.Value;
            return diag;
        }
    }
}
