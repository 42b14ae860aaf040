/*
 * Builds, combines, inverts and inspects 4x4 affine matrices stored as 16-element column-major
 * arrays. The translation in these arrays is kept in inches, while Revit points come in and go out
 * in feet. The From* builders turn Revit origins, bases, transforms or three frame points into
 * that layout, and they multiply only the origin by 12. ProjectPoint and TransformPoint apply a
 * matrix to points, Multiply composes two matrices, and Invert undoes one. AreEqual, IsRigid and
 * ToAxisAngle compare or decompose matrices. Invert, AreEqual, IsRigid and ToAxisAngle first pass
 * the matrix through NormalizeHomogeneous, so callers may hand them matrices whose [15] is not 1.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Budgeting
{
    // TransformMath — Utilidades de transformaciones geométricas con matrices 4x4.
    internal static class TransformMath
    {
        // Pulgadas por pie.
        public const double PulgadasPorPie = 12d;
        /// <summary>
        /// Tolerance for the unitless linear part and the bottom-row entries, used in AreEqual and
        /// IsRigid.
        /// </summary>
        private const double TolEje = 1e-05;
        /// <summary>
        /// Tolerance in inches for the translation entries [12..14] in AreEqual.
        /// </summary>
        private const double TolPulgadas = 0.001;

        // 12 unidades locales = 1 pie.
        public static readonly double[][] MarcasLocales = new double[][]
        {
            new double[] {0, 0, 0}, new double[] {12, 0, 0}, new double[] {0, 12, 0}, new double[] {0, 0, 12}
        };

        // ═════════ Matrices 4x4, column-major ═════════
        // Convención: [0..11] columnas de la parte lineal, [12..14] traslación en
        // PULGADAS, [15] = 1. A esta convención se llega multiplicando pies por
        // 12.

        // Matriz identidad.
        public static double[] Identity()
            => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        // Traslación pura; el origen se da en pies Revit.
        public static double[] FromOrigin(XYZ traslacionPies)
        {
            double[] m = Identity();
            // Example: XYZ(1, 2, 0) in feet gives m[12] = 12 and m[13] = 24 inches, and the linear
            // part stays identity.
            m[12] = traslacionPies.X * PulgadasPorPie;
            m[13] = traslacionPies.Y * PulgadasPorPie;
            m[14] = traslacionPies.Z * PulgadasPorPie;
            return m;
        }

        // Origen y ejes de Revit → matriz.
        public static double[] FromBasis(Autodesk.Revit.DB.XYZ origen, Autodesk.Revit.DB.XYZ basisX, Autodesk.Revit.DB.XYZ basisY, Autodesk.Revit.DB.XYZ basisZ)
        {
            // Each basis vector fills one column unscaled. Only the origin is converted from feet
            // to inches, so the linear part keeps the direction lengths exactly as Revit gave
            // them.
            return new double[]
            {
                basisX.X, basisX.Y, basisX.Z, 0,
                basisY.X, basisY.Y, basisY.Z, 0,
                basisZ.X, basisZ.Y, basisZ.Z, 0,
                origen.X * PulgadasPorPie, origen.Y * PulgadasPorPie, origen.Z * PulgadasPorPie, 1
            };
        }

        /// <summary>
        /// Copies the Transform's origin and three basis vectors through FromBasis, with the same
        /// feet-to-inches rule for the origin.
        /// </summary>
        public static double[] FromTransform(Autodesk.Revit.DB.Transform transform) => FromBasis(transform.Origin, transform.BasisX, transform.BasisY, transform.BasisZ);

        // Marco definido por un origen y 3 puntos del mundo, en pies.
        public static double[] FromFrame(Autodesk.Revit.DB.XYZ centroMarco, Autodesk.Revit.DB.XYZ puntoEnX, Autodesk.Revit.DB.XYZ centroMarcaLocalX, Autodesk.Revit.DB.XYZ puntoEnZ)
        {
            // The three differences from centroMarco become the X, Y and Z columns in that order.
            // They are neither normalized nor made perpendicular, so their lengths and angles pass
            // straight into the matrix.
            return FromBasis(
                centroMarco,
                puntoEnX - centroMarco,
                centroMarcaLocalX - centroMarco,
                puntoEnZ - centroMarco);
        }

        // Aplica la matriz a un punto local y devuelve el resultado en pies.
        public static Autodesk.Revit.DB.XYZ ProjectPoint(double[] matriz, double x, double y, double z)
        {
            // w is the bottom-row dot product. A w that is practically zero is replaced by 1, so
            // the division below cannot blow up.
            double w = matriz[3] * x + matriz[7] * y + matriz[11] * z + matriz[15];
            if (Math.Abs(w) < 1e-12) w = 1;
            // Divides by w and then by 12 to go from inches back to feet. Example: identity with
            // m[12] = 12 and local point (12, 0, 0) gives (12 + 12) / 12 = 2 feet in X.
            return new Autodesk.Revit.DB.XYZ(
                (matriz[0] * x + matriz[4] * y + matriz[8] * z + matriz[12]) / w / PulgadasPorPie,
                (matriz[1] * x + matriz[5] * y + matriz[9] * z + matriz[13]) / w / PulgadasPorPie,
                (matriz[2] * x + matriz[6] * y + matriz[10] * z + matriz[14]) / w / PulgadasPorPie);
        }

        // Aplica la matriz a un punto dado en pies, pasándolo antes a pulgadas.
        public static Autodesk.Revit.DB.XYZ TransformPoint(double[] matriz, Autodesk.Revit.DB.XYZ p)
        {
            // The point is scaled to inches before the product. The result is the raw product,
            // with no division by w and no division by 12, unlike ProjectPoint.
            double x = p.X * PulgadasPorPie;
            double y = p.Y * PulgadasPorPie;
            double z = p.Z * PulgadasPorPie;
            return new Autodesk.Revit.DB.XYZ(
                matriz[0] * x + matriz[4] * y + matriz[8] * z + matriz[12],
                matriz[1] * x + matriz[5] * y + matriz[9] * z + matriz[13],
                matriz[2] * x + matriz[6] * y + matriz[10] * z + matriz[14]);
        }

        // Divide la matriz por su componente homogénea [15].
        public static double[] NormalizeHomogeneous(double[] matriz)
        {
            // A near-zero [15] is treated as 1, which leaves the copy untouched.
            double w = Math.Abs(matriz[15]) < 1e-12 ? 1 : matriz[15];
            // The method always returns a clone, so callers can change the result without touching
            // the input.
            double[] salida = (double[])matriz.Clone();
            if (w == 1) return salida;
            // Example: [15] = 2 halves every entry, translation included, and then [15] is set to
            // exactly 1.
            for (int i = 0; i < 16; i++) salida[i] /= w;
            salida[15] = 1;
            return salida;
        }

        // Producto de matrices column-major: a · b.
        public static double[] Multiply(double[] a, double[] b)
        {
            double[] salida = new double[16];
            // The entry at column col and row fila is row fila of a dotted with column col of b.
            // With column-major storage, that row of a is a[fila], a[4+fila], a[8+fila] and
            // a[12+fila].
            for (int col = 0; col < 4; col++)
            {
                for (int fila = 0; fila < 4; fila++)
                    salida[col * 4 + fila] = a[fila] * b[col * 4] + a[4 + fila] * b[col * 4 + 1] + a[8 + fila] * b[col * 4 + 2] + a[12 + fila] * b[col * 4 + 3];
            }
            return salida;
        }

        /// <summary>
        /// Reads only the upper-left 3x3 linear part, column by column; the bottom row and the
        /// translation take no part.
        /// </summary>
        public static double Determinant(double[] m)
            => m[0] * (m[5] * m[10] - m[9] * m[6]) - m[4] * (m[1] * m[10] - m[9] * m[2]) + m[8] * (m[1] * m[6] - m[5] * m[2]);

        // Inversa de una matriz afín. Devuelve null si la matriz es degenerada
        // (determinante cercano a cero).
        public static double[] Invert(double[] matriz)
        {
            double[] m = NormalizeHomogeneous(matriz);
            double determinante = Determinant(m);
            // A 3x3 determinant near zero means the linear part flattens space, so null is
            // returned and callers must handle it.
            if (Math.Abs(determinante) < 1e-12) return null;

            // Entries i0..i10 are the adjugate of the 3x3 part divided by the determinant, which
            // gives the inverse linear part R⁻¹ in column-major order.
            double i0 = (m[5] * m[10] - m[9] * m[6]) / determinante;
            double i4 = -(m[4] * m[10] - m[8] * m[6]) / determinante;
            double i8 = (m[4] * m[9] - m[8] * m[5]) / determinante;

            double i1 = -(m[1] * m[10] - m[9] * m[2]) / determinante;
            double i5 = (m[0] * m[10] - m[8] * m[2]) / determinante;
            double i9 = -(m[0] * m[9] - m[8] * m[1]) / determinante;

            double i2 = (m[1] * m[6] - m[5] * m[2]) / determinante;
            double i6 = -(m[0] * m[6] - m[4] * m[2]) / determinante;
            double i10 = (m[0] * m[5] - m[4] * m[1]) / determinante;

            // The inverse translation is −R⁻¹·t. Example: a pure translation of 12 inches in X
            // inverts to −12 inches in X with an identity linear part.
            double i12 = -(i0 * m[12] + i4 * m[13] + i8 * m[14]);
            double i13 = -(i1 * m[12] + i5 * m[13] + i9 * m[14]);
            double i14 = -(i2 * m[12] + i6 * m[13] + i10 * m[14]);

            // The bottom row is written as 0, 0, 0, 1, so any projective terms of the input are
            // dropped.
            return new double[] { i0, i1, i2, 0, i4, i5, i6, 0, i8, i9, i10, 0, i12, i13, i14, 1 };
        }

        // True si dos matrices coinciden dentro de 0.001 pulgadas (traslación) /
        // 1e-5 (parte lineal).
        public static bool AreEqual(double[] a, double[] b)
        {
            // Two nulls count as equal, and a null against a matrix does not.
            if (a == null || b == null) return a == b;
            double[] ma = NormalizeHomogeneous(a);
            double[] mb = NormalizeHomogeneous(b);
            for (int i = 0; i < 16; i++)
            {
                // Translation entries are compared in inches within 0.001, and every other entry,
                // the bottom row included, within 1e-5.
                double tol = i >= 12 && i <= 14 ? TolPulgadas : TolEje;
                if (Math.Abs(ma[i] - mb[i]) > tol) return false;
            }
            return true;
        }

        // True si la matriz es una rotación rígida (columnas unitarias,
        // perpendiculares y determinante positivo).
        public static bool IsRigid(double[] matriz)
        {
            double[] m = NormalizeHomogeneous(matriz);
            // The bottom-row entries must be near zero, so a projective matrix is never rigid.
            if (Math.Abs(m[3]) > TolEje || Math.Abs(m[7]) > TolEje || Math.Abs(m[11]) > TolEje) return false;
            var e0 = new Autodesk.Revit.DB.XYZ(m[0], m[1], m[2]);
            var e1 = new Autodesk.Revit.DB.XYZ(m[4], m[5], m[6]);
            var e2 = new Autodesk.Revit.DB.XYZ(m[8], m[9], m[10]);
            // Columns must be unit length and mutually perpendicular, and the positive determinant
            // rules out mirror images. Translation is not checked, so any offset is allowed.
            return Math.Abs(e0.GetLength() - 1) < TolEje && Math.Abs(e1.GetLength() - 1) < TolEje && Math.Abs(e2.GetLength() - 1) < TolEje
                && Math.Abs(e0.DotProduct(e1)) < TolEje && Math.Abs(e1.DotProduct(e2)) < TolEje && Math.Abs(e2.DotProduct(e0)) < TolEje
                && Determinant(m) > 0;
        }

        // Devuelve el eje (normalizado), el ángulo en radianes y la traslación en pies.
        public static void ToAxisAngle(double[] matriz, out Autodesk.Revit.DB.XYZ eje, out double anguloRadianes, out Autodesk.Revit.DB.XYZ trasladoPies)
        {
            double[] m = NormalizeHomogeneous(matriz);
            // Converts the translation from inches back to feet.
            trasladoPies = new Autodesk.Revit.DB.XYZ(m[12], m[13], m[14]) / PulgadasPorPie;

            double m00 = m[0], m01 = m[4], m02 = m[8];
            double m10 = m[1], m11 = m[5], m12 = m[9];
            double m20 = m[2], m21 = m[6], m22 = m[10];

            // Uses trace = 1 + 2·cos θ. Clamping to [−1, 1] keeps Acos from returning NaN when
            // rounding pushes the value slightly out of range.
            double cos = Math.Max(-1.0, Math.Min(1.0, (m00 + m11 + m22 - 1.0) / 2.0));
            anguloRadianes = Math.Acos(cos);

            // At a near-zero angle any axis works, so BasisZ and exactly 0 are returned.
            if (anguloRadianes < 1e-9)
            {
                eje = Autodesk.Revit.DB.XYZ.BasisZ;
                anguloRadianes = 0;
                return;
            }

            if (Math.PI - anguloRadianes > 1e-6)
            {
                // Away from 180°, the skew-symmetric part of the rotation equals 2·sin θ times the
                // axis, so these normalized differences give the axis.
                eje = new Autodesk.Revit.DB.XYZ(m21 - m12, m02 - m20, m10 - m01).Normalize();
                return;
            }

            // At 180° the skew part vanishes. The diagonal then gives the axis components as
            // sqrt((mii + 1) / 2), and dividing by the largest one avoids a near-zero divisor.
            // Example: 180° about Z has diagonal (−1, −1, 1), so zz = 1 is chosen and the axis is
            // (0, 0, 1).
            double xx = Math.Sqrt(Math.Max(0, (m00 + 1.0) / 2.0));
            double yy = Math.Sqrt(Math.Max(0, (m11 + 1.0) / 2.0));
            double zz = Math.Sqrt(Math.Max(0, (m22 + 1.0) / 2.0));
            if (xx >= yy && xx >= zz) eje = new Autodesk.Revit.DB.XYZ(xx, (m01 + m10) / (4 * xx), (m02 + m20) / (4 * xx));
            else if (yy >= zz) eje = new Autodesk.Revit.DB.XYZ((m01 + m10) / (4 * yy), yy, (m12 + m21) / (4 * yy));
            else eje = new Autodesk.Revit.DB.XYZ((m02 + m20) / (4 * zz), (m12 + m21) / (4 * zz), zz);
            eje = eje.Normalize();
        }
    }
}
