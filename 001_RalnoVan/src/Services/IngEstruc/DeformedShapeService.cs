using System;
using RalnoVan.Models.IngEstruc;
using RalnoVan.Services.IngEstruc.FEM;

namespace RalnoVan.Services.IngEstruc
{
    /// <summary>
    /// Curva de deformada de un elemento FRAME en GLOBAL (mm), a partir de los desplazamientos ya
    /// resueltos (desplazamientos y rotaciones de nodo).
    ///
    /// Interpolación cúbica de Hermite con los extremos como nudos fijos e interior conducido por las
    /// rotaciones, más la parte particular de la carga uniforme en el plano de flexión local,
    /// para que la curva pase por los extremos y reproduzca la flecha siguiendo la carga distribuida.
    /// </summary>
    public static class DeformedShapeService
    {
        /// <summary>Estaciones interiores por elemento (suficiente para la carga uniforme y las rotaciones).</summary>
        public const int EstacionesPorDefecto = 8;

        /// <summary>
        /// Returns estaciones + 1 vectors of three components each; a count below 1 is raised to 1,
        /// which gives just the two ends.
        /// </summary>
        public static double[][] Curva(StructuralElement el, int estaciones = EstacionesPorDefecto)
        {
            if (estaciones < 1) estaciones = 1;
            var pts = new double[estaciones + 1][];
            double L = el.Length;
            // Zero-length elements, or elements without section or material, give all-zero
            // displacements instead of a curve.
            if (L < 1e-9 || el.Section == null || el.Material == null)
            {
                for (int i = 0; i <= estaciones; i++) pts[i] = new double[] { 0, 0, 0 };
                return pts;
            }

            // R maps global to local: Local multiplies by R and Global by its transpose, so both
            // transforms rest on this one matrix.
            var R = FEM.FrameFEMEngine.EjesLocales(el);

            // Desplazamiento y rotación en los extremos, pasados a ejes locales (mm y rad).
            var dI = Local(R, el.NodeI.DispUx, el.NodeI.DispUy, el.NodeI.DispUz);
            var rI = Local(R, el.NodeI.RotRx, el.NodeI.RotRy, el.NodeI.RotRz);
            var dJ = Local(R, el.NodeJ.DispUx, el.NodeJ.DispUy, el.NodeJ.DispUz);
            var rJ = Local(R, el.NodeJ.RotRx, el.NodeJ.RotRy, el.NodeJ.RotRz);

            // Flecha en Z (en el plano XZ, eje local y) y en Y (plano XY). Signo: Mz = +E*Iy*w'' → w' = -θ.
            double wI = -rI[2], wJ = -rJ[2];   // pendiente en Z en cada extremo
            // The local y deflection takes minus the local z rotation as its slope, while the
            // local z deflection takes the local y rotation directly.
            double vI = rI[1], vJ = rJ[1];     // pendiente en Y en cada extremo
            double E = el.Material.E, Ix = el.Section.Ix, Iy = el.Section.Iy;

            for (int i = 0; i <= estaciones; i++)
            {
                double xi = (double)i / estaciones;
                double x = xi * L;

                // Axial: lineal entre extremos.
                double u = dI[0] + (dJ[0] - dI[0]) * xi;

                // Flecha = Hermite (extremos fijos + rotaciones) + parte particular de la carga.
                double w = Hermite(xi, L, dI[1], wI, dJ[1], wJ) + Particular(el.WLocalY, x, L, E, Iy);
                // The deflection above pairs WLocalY with Iy; this one pairs WLocalZ with Ix.
                double vv = Hermite(xi, L, dI[2], vI, dJ[2], vJ) + Particular(el.WLocalZ, x, L, E, Ix);

                // Global receives u, w and vv in local axis order, so w lands on the second local
                // axis and vv on the third.
                pts[i] = Global(R, u, w, vv);
            }
            return pts;
        }

        /// <summary>Hermite cúbica del desplazamiento lateral con pendiente en ambos extremos (L en mm, pendientes en rad).</summary>
        private static double Hermite(double xi, double L, double v1, double s1, double v2, double s2)
        {
            // Cubic Hermite shape functions: at xi = 0 the result is v1 and at xi = 1 it is v2,
            // and L scales the end slopes so that slopes in rad give mm.
            double xi2 = xi * xi, xi3 = xi2 * xi;
            double H1 = 1.0 - 3 * xi2 + 2 * xi3;
            double H2 = L * (xi - 2 * xi2 + xi3);
            double H3 = 3 * xi2 - 2 * xi3;
            double H4 = L * (-xi2 + xi3);
            return H1 * v1 + H2 * s1 + H3 * v2 + H4 * s2;
        }

        /// <summary>Flecha de la carga lineal q (peso por unidad de longitud, en el plano de flexión local):
        /// w(x) = q·x²(L−x)²/(24·E·I), con L y x en mm, q en N/mm y E·I en N·mm².</summary>
        private static double Particular(double q, double x, double L, double E, double I)
        {
            // Zero load, stiffness or inertia adds no deflection rather than dividing by zero.
            if (Math.Abs(q) < 1e-12 || E < 1e-9 || I < 1e-9) return 0.0;
            double b = L - x;
            // This term is zero at both ends, so it leaves the Hermite end values unchanged; at
            // midspan it equals qL⁴/(384EI), so q = 10 N/mm, L = 6000 mm, E = 25000 MPa and I =
            // 5.4e9 mm⁴ give 0.25 mm.
            return q * x * x * b * b / (24.0 * E * I);
        }

        // ---------- transformación de ejes ----------

        private static double[] Local(double[,] R, double gx, double gy, double gz) => new[]
        {
            R[0, 0] * gx + R[0, 1] * gy + R[0, 2] * gz,
            R[1, 0] * gx + R[1, 1] * gy + R[1, 2] * gz,
            R[2, 0] * gx + R[2, 1] * gy + R[2, 2] * gz,
        };

        /// <summary>Global = Rᵀ·local.</summary>
        private static double[] Global(double[,] R, double u, double v, double w) => new[]
        {
            R[0, 0] * u + R[1, 0] * v + R[2, 0] * w,
            R[0, 1] * u + R[1, 1] * v + R[2, 1] * w,
            R[0, 2] * u + R[1, 2] * v + R[2, 2] * w,
        };
    }
}
