/*
 * Solves symmetric stiffness systems directly. Factorizar packs the upper triangle of a
 * SparseMatrix into a column-by-column skyline profile, factors it in place into L·D·L^T and
 * returns the result in a Factorizacion. Sustituir then uses that result to solve for any number
 * of load vectors. Alturas gives each column's height and is shared with EstimarEntradas, so a
 * caller can size the profile before committing memory. Factorization stops early and reports
 * failure when the profile exceeds MaxEntradas, or when a pivot is non-positive, non-finite or has
 * shrunk below RazonSingularidad of its assembled value.
 */
using System;
using System.Diagnostics;

namespace RalnoVan.Services.IngEstruc.FEM
{
    /// <summary>
    /// Cholesky (descomposición LDL^T) por SKYLINE para sistemas simétricos del Método Matricial
    /// de Rigideces. [ADR-016]
    ///
    /// El directo factoriza sin precondicionar y reconoce la singularidad en el pivote.
    ///
    /// Guarda de tamaño: si Σ(maxa[i]−i) supera <see cref="MaxEntradas"/> se devuelve Exito=false y
    /// el llamador cae al solver iterativo.
    ///
    /// Ref.: Bathe, "Finite Element Procedures", cap. 8; Felippa, ASEN 5007.
    /// </summary>
    public sealed class SkylineSolver
    {
        /// <summary>Tope de entradas del perfil que aceptamos factorizar (8 B/entrada → ~480 MB).</summary>
        public const long MaxEntradas = 60_000_000L;

        /// <summary>
        /// Umbral de singularidad: razón d_final/d_original por debajo de la cual el GDL se
        /// considera sin rigidez efectiva en <see cref="Factorizar"/>.
        /// </summary>
        public const double RazonSingularidad = 1.0e-10;

        /// <summary>
        /// Resultado de una factorización. <c>Exito=false</c> si el sistema es singular (estructura
        /// inestable) o si no conviene factorizar (<c>Mensaje</c> lo explica).
        /// </summary>
        public sealed class Factorizacion
        {
            /// <summary>
            /// Number of equations; Sustituir reads it to bound both of its sweeps.
            /// </summary>
            public int    N;
            /// <summary>
            /// Stays false on size rejection and on a bad pivot; it is set true only for n == 0 or
            /// for a completed factorization.
            /// </summary>
            public bool   Exito;
            /// <summary>Entradas del perfil Σ(maxa[i]−i). Diagnóstico.</summary>
            public long   Entradas;
            /// <summary>Tiempo consumido. Diagnóstico.</summary>
            public long   Ms;
            /// <summary>
            /// Diagonal ensamblada del GDL <see cref="GdlSingular"/>, para diagnosticar la singularidad.
            /// </summary>
            public double DiagonalOriginal;
            /// <summary>Factor LDL^T guardado en el perfil.</summary>
            public double[] A = Array.Empty<double>();
            /// <summary>
            /// Holds n+1 offsets into A. Column j occupies A[Maxa[j]] through A[Maxa[j+1]-1], with
            /// the diagonal first and then the rows above it going upward. Both arrays stay empty
            /// when factorization fails, so Sustituir needs a Factorizacion with Exito true.
            /// </summary>
            public int[]    Maxa = Array.Empty<int>();
            /// <summary>
            /// GDL en el que se encontró el pivote inválido (−1 si el sistema está bien condicionado).
            /// <c>d ≤ 0</c> significa sistema NO POSITIVO DEFINIDO o MECANISMO.
            /// </summary>
            public int GdlSingular = -1;
            public string Mensaje = "";
        }

        /// <summary>
        /// Entradas del perfil para la matriz dada — coste de MEMORIA del factor.
        /// El recorrido de alturas es compartido con <see cref="Factorizar"/> para que ambos
        /// midan exactamente lo mismo.
        /// </summary>
        public static long EstimarEntradas(SparseMatrix K)
        {
            // Adds one per column for the diagonal, so the sum equals the last offset Factorizar
            // builds; for example, heights 0, 1, 2 give 1 + 2 + 3 = 6 entries.
            int[] maxa = Alturas(K);
            long sum = 0;
            for (int j = 0; j < maxa.Length; j++) sum += maxa[j] + 1;
            return sum;
        }

        /// <summary>
        /// Altura de cada columna del triángulo superior: distancia entre la diagonal y el primer
        /// término no nulo de la columna j. Se miran ambos triángulos, no se asume simetría.
        /// </summary>
        private static int[] Alturas(SparseMatrix K)
        {
            int n = K.Size;
            int[] maxa = new int[n];
            // Each column starts at its own diagonal, so a column with no off-diagonal entries
            // gets height 0.
            for (int j = 0; j < n; j++) maxa[j] = j;
            // Each stored key lowers both the first row of its column and, mirrored, that of the
            // row's column, so a matrix holding only one triangle still gets a symmetric profile.
            foreach ((int row, int col) in K.Claves())
            {
                if (col >= 0 && col < n && row < maxa[col]) maxa[col] = row;
                if (row >= 0 && row < n && col < maxa[row]) maxa[row] = col;
            }
            int[] h = new int[n];                 // altura de cada columna sobre la diagonal
            // Example: if column 3's first entry is in row 1, its height is 3 − 1 = 2.
            for (int j = 0; j < n; j++) h[j] = j - maxa[j];
            return h;
        }

        public static Factorizacion Factorizar(SparseMatrix K)
        {
            var sw = Stopwatch.StartNew();
            int n = K.Size;
            var f = new Factorizacion { N = n };
            // An empty system counts as factored; A and Maxa stay empty, and Sustituir then just
            // returns a copy of F.
            if (n == 0) { f.Exito = true; return f; }

            int[] h = Alturas(K);
            var maxa = new int[n + 1];
            maxa[0] = 0;
            // Prefix sum of height plus one per column; for example, heights 0, 1, 2 give maxa =
            // 0, 1, 3, 6.
            for (int j = 0; j < n; j++) maxa[j + 1] = maxa[j] + h[j] + 1;

            long entradas = maxa[n];
            f.Entradas = entradas;
            // The check runs before A is allocated, so an oversized profile never allocates. Exito
            // stays false and GdlSingular stays −1, which tells this case apart from a singular
            // one.
            if (entradas > MaxEntradas)
            {
                f.Mensaje = $"Perfil demasiado grande ({entradas:N0} términos).";
                return f;
            }
            var A = new double[entradas];

            // ── Ensamblado: el triángulo superior de K en el perfil ────────────────
            foreach ((int i, int j, double v) in K.Triplete())
            {
                // Mirrors lower-triangle entries into the upper triangle: c is the row and r the
                // column. If K stores both (i,j) and (j,i), the one enumerated last is the value
                // kept, so K is taken as symmetric.
                int c = Math.Min(i, j), r = Math.Max(i, j);
                if (c < 0 || r >= n) continue;
                // The offset r − c counts upward from the diagonal; with maxa = 0, 1, 3, 6, entry
                // (0, 2) lands at 3 + 2 = 5.
                int pos = maxa[r] + (r - c);
                if (pos < maxa[r] || pos >= maxa[r + 1]) continue;   // fuera de la banda (no debería)
                A[pos] = v;
            }

            var diagO = new double[n];
            // Keeps the assembled diagonal before the loop overwrites A in place; the pivot test
            // measures each final pivot against it.
            for (int i = 0; i < n; i++) diagO[i] = A[maxa[i]];

            // ── LDL^T por columnas ─────────────────────────────────────────────────
            for (int k = 0; k < n; k++)
            {
                int pk  = maxa[k];
                int h1  = maxa[k] + 1;
                int h2  = maxa[k + 1] - 1;
                // alt is the column height minus one. It is −1 for a column with no off-diagonal
                // terms, so both steps are skipped, and 0 for a single term, so only the division
                // step runs.
                int alt = h2 - h1;

                // Reducción por columnas anteriores: u[i,k] = a[i,k] − Σ_{j<i} L[j,i]·d[j]·L[j,k]
                if (alt > 0)
                {
                    // Walks rows from the second-highest in the profile down to k−1, with lA
                    // stepping down from h2−1 in step with iT. The topmost stored term has no
                    // earlier rows inside column k to reduce against.
                    int iT = k - alt;
                    int lB = 0, lA = h2;
                    for (int m = 1; m <= alt; m++)
                    {
                        lB++; lA--;
                        int pB = maxa[iT];
                        int aB = maxa[iT + 1] - pB - 1;
                        if (aB > 0)
                        {
                            // Only rows present in both profiles contribute: qB is the overlap
                            // between column iT's height and the lB terms of column k above row
                            // iT. Column iT already holds L while column k still holds unscaled u
                            // = d·L, so each product gives L·d·L.
                            int qB = Math.Min(lB, aB);
                            double s = 0.0;
                            for (int j = 1; j <= qB; j++) s += A[pB + j] * A[lA + j];
                            A[lA] -= s;
                        }
                        iT++;
                    }
                }

                if (alt >= 0)
                {
                    int kT = k;
                    double s4 = 0.0;
                    for (int j = h1; j <= h2; j++)
                    {
                        kT--;
                        int q = maxa[kT];
                        double u  = A[j];
                        // Divides each u by the finished pivot of row kT to get L, and accumulates
                        // L·u = L²·d, which is then taken off the diagonal to leave d_k.
                        double dl = u / A[q];
                        s4 += dl * u;
                        A[j] = dl;
                    }
                    A[pk] -= s4;
                }

                // ¿Pivote agotado? Un pivote no positivo, o que cae muy por debajo de su valor
                // original, deja el sistema sin ser positivo definido y la sustitución
                // produciría basura sin aviso.
                double d = A[pk];
                double d0 = Math.Abs(diagO[k]);
                // When the assembled diagonal is near zero, the ratio falls back to 1 for a
                // positive pivot and 0 otherwise. Example: a diagonal of 1e6 whose pivot drops to
                // 5e-5 gives a ratio of 5e-11, below 1e-10, so the DOF is reported as having no
                // effective stiffness.
                double ratio = d0 > 1e-30 ? d / d0 : (d > 0 ? 1.0 : 0.0);
                // NaN fails both comparisons, so it needs its own test. NaN and infinite pivots
                // get the no-effective-stiffness message, since the first branch only takes d ≤ 0.
                if (d <= 0.0 || ratio < RazonSingularidad || double.IsNaN(d) || double.IsInfinity(d))
                {
                    sw.Stop();
                    f.GdlSingular = k;
                    f.DiagonalOriginal = diagO[k];
                    f.Ms    = sw.ElapsedMilliseconds;
                    f.Mensaje = d <= 0.0
                        ? $"Pivote no positivo en el GDL {k} ({d:E2})."
                        : $"GDL {k} sin rigidez efectiva (el pivote cayó a {ratio:E1} de su valor).";
                    return f;
                }
            }

            sw.Stop();
            // A and Maxa are published only here, so a failed Factorizacion keeps its empty
            // arrays.
            f.A      = A;
            f.Maxa   = maxa;
            f.Exito  = true;
            f.Ms     = sw.ElapsedMilliseconds;
            f.Mensaje = $"Directo LDL^T · {entradas:N0} términos · {sw.ElapsedMilliseconds} ms";
            return f;
        }

        /// <summary>Sustitución adelante/atrás para un vector de fuerzas. O(Σ maxa[i]) por vector.</summary>
        public static double[] Sustituir(Factorizacion f, double[] F)
        {
            // Works on a copy, so the caller's load vector is left as passed; F needs at least N
            // entries.
            var x = (double[])F.Clone();
            double[] A = f.A;
            int[] maxa = f.Maxa;
            int n = f.N;

            int k = 0;
            // The forward sweep solves L·y = F: each x[k] loses the contributions of the rows
            // stored above it in column k.
            while (k < n)
            {
                int h1  = maxa[k] + 1;
                int h2  = maxa[k + 1] - 1;
                if (h2 >= h1)
                {
                    int iT = k;
                    double s = 0.0;
                    for (int j = h1; j <= h2; j++)
                    {
                        iT--;
                        s += A[j] * x[iT];
                    }
                    x[k] -= s;
                }
                k++;
            }
            // Divides by D, which sits at each column's diagonal position.
            for (int i2 = 0; i2 < n; i2++) x[i2] /= A[maxa[i2]];
            int kk = n - 1;
            // The back sweep solves L^T·x = y column by column from the last. Column 0 has no
            // stored terms above its diagonal, so the loop stops at 1.
            while (kk > 0)
            {
                int h1  = maxa[kk] + 1;
                int h2  = maxa[kk + 1] - 1;
                if (h2 >= h1)
                {
                    double v  = x[kk];
                    int iT = kk;
                    for (int j = h1; j <= h2; j++)
                    {
                        iT--;
                        x[iT] -= A[j] * v;
                    }
                }
                kk--;
            }
            return x;
        }
    }
}
