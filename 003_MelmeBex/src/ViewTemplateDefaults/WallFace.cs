/*
 * Models a wall face as a parametric surface in metres, with u along the wall and v up. It is
 * either flat, as Base plus axis vectors, or curved, as an arc around Centro. PointAt, NormalAt
 * and TangentAt map u and v to model-space feet, and ToLocalCoords inverts the mapping. Each
 * method picks its branch from Forma, and the curved-only properties are read only when EsCurva is
 * true. All state is settable and filled by callers, and Huecos collects the usable openings.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using MelmeBex.Models.PerfilMuro;

namespace ViewTemplateDefaults
{
    // =====================================================================
    // WallFace — geometría del PERFIL DESARROLLADO de la cara de un muro
    // como superficie PARAMÉTRICA:
    //
    //       a lo largo del muro →  u  ∈ [0, AnchoM]
    //       altura              →  v  ∈ [0, AltoM]
    //
    // Perfil recto: p(u, v) = Base + u·EjeU + v·EjeV (u y v en metros).
    //
    // Perfil curvo: u es la longitud de arco sobre la cara, alrededor de
    // Centro; la normal y la tangente dependen de u.
    // =====================================================================
    public sealed class WallFace
    {
        // Factor de conversión: 1 metro = 3.2808... pies.
        private const double K = 3.280839895013123;

        /// <summary>
        /// Width in metres. u runs from 0 to AnchoM, and on a curve its midpoint lies at
        /// AnguloCentro.
        /// </summary>
        public double AnchoM { get; set; }
        public double AltoM { get; set; }
        public double EspesorM { get; set; }

        public XYZ Origen
        {
            get; set;
        } = XYZ.Zero;

        // Perfil RECTO: EjeU es el largo del muro y EjeV la altura.
        public XYZ EjeU
        {
            get; set;
        } = XYZ.BasisX;

        /// <summary>
        /// In the flat branch Normal is the offset direction in PointAt and the value NormalAt
        /// returns. The flat inverse divides dot products only by K, so it is exact only when EjeU
        /// and EjeV are unit length and perpendicular.
        /// </summary>
        public XYZ Normal
        {
            get; set;
        } = XYZ.BasisY;

        public WallFaceShape Forma { get; set; } = WallFaceShape.Plana;

        public XYZ Base
        {
            get; set;
        } = XYZ.Zero;
        public XYZ EjeV
        {
            get; set;
        } = XYZ.BasisZ;

        // ---- Sólo Forma == Curva ------------------------------------------
        public XYZ Centro
        {
            get; set;
        } = XYZ.Zero;
        /// <summary>
        /// RadioCaraFt turns arc length into angle, while PointAt places points at RadioEjeFt. If
        /// RadioCaraFt is zero, AngleAt yields infinities or NaN.
        /// </summary>
        public double RadioEjeFt
        {
            get; set;
        }
        public double RadioCaraFt
        {
            get; set;
        }
        public double AnguloCentro
        {
            get; set;
        }
        // +1 / -1 según el recorrido u→ángulo.
        public int Sentido
        {
            get; set;
        } = 1;
        /// <summary>
        /// Sign of +1 or -1 applied to both the offset and the normal; +1 points away from Centro.
        /// </summary>
        public int HaciaFuera
        {
            get; set;
        } = 1;
        /// <summary>
        /// Model height in feet that v = 0 maps to on a curved face.
        /// </summary>
        public double ZBaseFt
        {
            get; set;
        }

        public MelmeBex.Models.MuroCara.ContornoCara? Contorno
        {
            get; set;
        }

        // ---- Huecos utilizables -------------------------------------------
        public List<HuecoPlano> Huecos { get; } = new List<HuecoPlano>();

        public bool EsCurva => Forma == WallFaceShape.Curva;

        /// <summary>
        /// Arc length from the midpoint, converted to feet and divided by the face radius. With
        /// AnchoM 4, RadioCaraFt 10, Sentido 1 and u 3, the angle is AnguloCentro plus 1·3.2808/10
        /// ≈ 0.328 rad.
        /// </summary>
        private double AngleAt(double tramo) => AnguloCentro + Sentido * (tramo - (AnchoM / 2d)) * K / RadioCaraFt;

        // Punto del desarrollado (u, v) → 3D, desplazado `compuesto` pies según la normal.
        public XYZ PointAt(double u, double v, double compuesto)
        {
            // compuesto is already in feet, unlike u and v, which are scaled by K.
            if (!EsCurva) return Base + (EjeU * (u * K)) + (EjeV * (v * K)) + (Normal * compuesto);

            var angulo = AngleAt(u);
            var radial = new XYZ(System.Math.Cos(angulo), System.Math.Sin(angulo), 0d);
            // The centre is lifted to the height of v, then pushed along the radial direction by
            // the radius plus or minus the offset.
            return new XYZ(Centro.X, Centro.Y, ZBaseFt + (v * K)) + (radial * (RadioEjeFt + HaciaFuera * compuesto));
        }

        // Normal de la cara en u.
        public XYZ NormalAt(double u)
        {
            if (!EsCurva) return Normal;

            double angulo = AngleAt(u);
            var radial = new XYZ(System.Math.Cos(angulo), System.Math.Sin(angulo), 0d);
            return radial * (double)HaciaFuera;
        }

        // Tangente horizontal de la cara en u.
        public XYZ TangentAt(double u)
        {
            if (!EsCurva) return EjeU;

            double angulo = AngleAt(u);
            // (-sin, cos) is the counter-clockwise derivative of the radial vector; Sentido flips
            // it so it points towards increasing u.
            return new XYZ(-System.Math.Sin(angulo), System.Math.Cos(angulo), 0d) * (double)Sentido;
        }

        // ---- Inversa: punto 3D → (u, v) del desarrollado. -------------------
        public void ToLocalCoords(XYZ punto, out double u, out double v)
        {
            if (!EsCurva)
            {
                u = (punto - Base).DotProduct(EjeU) / K;
                v = (punto - Base).DotProduct(EjeV) / K;
                return;
            }

            // Angle relative to AnguloCentro, wrapped into (-π, π]. A point more than π away from
            // the centre angle lands at the opposite end of u.
            double angulo = NormalizeAngle(System.Math.Atan2(punto.Y - Centro.Y, punto.X - Centro.X) - AnguloCentro);
            // Inverts AngleAt. Because Sentido is ±1, multiplying by it equals dividing. For
            // example, 0.328 rad with radius 10 and AnchoM 4 gives u ≈ 3.
            u = (AnchoM / 2d) + (Sentido * angulo * RadioCaraFt / K);
            v = (punto.Z - ZBaseFt) / K;
        }

        /// <summary>
        /// Returns a value in (-π, π] by adding or subtracting whole turns; 3π/2 becomes -π/2 and
        /// -π becomes π.
        /// </summary>
        public static double NormalizeAngle(double angulo)
        {
            while (angulo > System.Math.PI) angulo -= 2d * System.Math.PI;
            while (angulo <= -System.Math.PI) angulo += 2d * System.Math.PI;
            return angulo;
        }
    }
}
