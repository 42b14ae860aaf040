/*
 * Solves K·u = F by Jacobi-preconditioned conjugate gradients starting from u = 0. It returns the
 * solution, a convergence flag, the iteration count and the final relative residual ‖r‖/‖F‖. Each
 * iteration does one Multiply on K and updates x, r and the search direction p in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace RalnoVan.Services.IngEstruc.FEM
{
	/// <summary>
	/// Conjugate Gradient solver for sparse symmetric positive definite systems.
	/// Diagonal (Jacobi) preconditioner. 
	/// 
	/// [ADR-002] CG chosen over LU factorization:
	/// - Stiffness matrix is SPD → CG optimal
	/// - Dictionary storage stays sparse
	/// - LU fill-in would destroy sparsity
	/// 
	/// Reference: Felippa, ASEN 5007, Lecture 4
	/// </summary>
	public static class SparseCGSolver
	{
		/// <summary>
		/// Resuelve Ku=F. <paramref name="progress"/> recibe el avance (iteración y
		/// convergencia) cada 100 iteraciones; así el usuario ve que el cálculo sigue
		/// vivo y qué tan cerca está de converger.
		/// </summary>
		public static ValueTuple<double[], bool, int, double> SolveDetailed(SparseMatrix K, double[] F, double tolerance = 1E-08, int maxIterations = 0, IProgress<string>? progress = null)
		{
			int n = K.Size;
			if (maxIterations <= 0)
			{
				// The default cap is three iterations per equation, limited to 50000; n = 1000
				// gives 3000 and n = 20000 gives 50000.
				maxIterations = Math.Min(n * 3, 50000);
			}

			var sw = Stopwatch.StartNew();

			// Build Jacobi preconditioner (diagonal of K)
			double[] M_inv = BuildJacobiPreconditioner(K, n);

			// Initial guess
			double[] x = new double[n];

			// r = F - K*x = F (since x=0)
			double[] r = (double[])F.Clone();

			// z = M^-1 * r
			double[] z = ApplyPreconditioner(M_inv, r, n);

			// p = z
			double[] p = (double[])z.Clone();

			double rz_old = DotProduct(r, z);
			double normF = Norm(F);
			// A zero load returns the zero vector as converged, after 0 iterations.
			if (normF < 1E-30)
			{
				return new(x, true, 0, 0.0);
			}
			int iter = 0;
			double relResidual = 1.0;
			bool converged;
			while (iter < maxIterations)
			{
				double[] Ap = K.Multiply(p);
				double pAp = DotProduct(p, Ap);
				// A vanishing curvature p·Ap stops the loop. Convergence is then judged from the
				// last residual, which is still 1.0 if this happens in the first iteration.
				if (Math.Abs(pAp) < 1E-30)
				{
					break;
				}
				double alpha = rz_old / pAp;
				AddScaled(x, p, alpha, n);
				AddScaled(r, Ap, -alpha, n);
				// The residual is measured relative to ‖F‖, so tolerance does not depend on load
				// scale. r is updated recursively, not recomputed from K·x.
				relResidual = Norm(r) / normF;
				if (relResidual < tolerance)
				{
					// Counted before leaving, so the returned count includes the converging step.
					iter++;
					break;
				}
				z = ApplyPreconditioner(M_inv, r, n);
				double rz_new = DotProduct(r, z);
				double beta = rz_new / rz_old;
				rz_old = rz_new;
				for (int i = 0; i < n; i++)
				{
					p[i] = z[i] + beta * p[i];
				}
				iter++;
				// Reports every 100th iteration; an exit at any other count sends no final report.
				if (progress != null && iter % 100 == 0)
				{
					progress.Report($"Resolviendo Ku=F...  iter={iter}  conv={relResidual:E2}");
				}
			}
			sw.Stop();
			converged = relResidual < tolerance && !double.IsNaN(relResidual) && !double.IsInfinity(relResidual);
			return new(x, converged, iter, relResidual);
		}

		private static double[] BuildJacobiPreconditioner(SparseMatrix K, int n)
		{
			double[] diag = K.GetDiagonal();
			double[] M_inv = new double[n];
			for (int i = 0; i < n; i++)
			{
				// A zero or near-zero diagonal gets a factor of 1, which leaves that component
				// unscaled.
				M_inv[i] = ((Math.Abs(diag[i]) > 1E-20) ? (1.0 / diag[i]) : 1.0);
			}
			return M_inv;
		}

		private static double[] ApplyPreconditioner(double[] M_inv, double[] r, int n)
		{
			double[] z = new double[n];
			for (int i = 0; i < n; i++)
			{
				z[i] = M_inv[i] * r[i];
			}
			return z;
		}

		private static double DotProduct(double[] a, double[] b)
		{
			double sum = 0.0;
			for (int i = 0; i < a.Length; i++)
			{
				sum += a[i] * b[i];
			}
			return sum;
		}

		private static double Norm(double[] v)
		{
			double sum = 0.0;
			foreach (var vi in v)
				sum += vi * vi;
			return Math.Sqrt(sum);
		}

		private static void AddScaled(double[] a, double[] b, double scale, int n)
		{
			for (int i = 0; i < n; i++)
			{
				a[i] += scale * b[i];
			}
		}
	}
}
