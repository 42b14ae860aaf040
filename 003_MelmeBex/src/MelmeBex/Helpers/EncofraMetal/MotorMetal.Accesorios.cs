/*
 * Builds metal formwork accessories as Revit solids, with metre dimensions converted to feet
 * through FT_M. Plumb braces and props assemble tubes, plates, pins and nuts along an axis, pass
 * them through Libre, and only then hand them to writer.Crear with a size label and role. Stakes,
 * squares and spacers go through AlLote for each face region, with their weight estimated from
 * length. NeedsClearance decides which obstacles count for clearance, and the nested classes hold
 * batch, overlap, tie and yoke data used by other members of MotorMetal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Helpers.EncofraModelado;
using MelmeBex.Models.EncofraMetal;

namespace MelmeBex.Helpers.EncofraMetal
{
    public sealed partial class MotorMetal
    {
        /// <summary>
        /// Feet per metre: metre values are multiplied by it to give Revit's internal feet, and
        /// feet lengths are divided by it to give metres.
        /// </summary>
        private const double FT_M = 3.280839895013123;

        /// <summary>
        /// Returns false, and creates nothing, when the brace would be shorter than 0.5 m or Libre
        /// rejects its solids; true means the brace was written.
        /// </summary>
        private bool PuntalAplome(XYZ piso, XYZ apoyo, XYZ n, XYZ lateral, string rol, double rExt, double rInt)
        {
            var mat = MaterialOf(AcabadoMetal.Puntal);
            var gal = MaterialOf(AcabadoMetal.Galvanizado);
            var fun = MaterialOf(AcabadoMetal.Fundicion);
            n = n.Normalize();
            lateral = lateral.Normalize();
            // Projects world Z onto the panel plane so the head plate's ribs run up the panel;
            // when n is vertical this vector vanishes, and the fallback lateral × n is used
            // instead.
            var verticalDelTablero = XYZ.BasisZ - n * n.DotProduct(XYZ.BasisZ);
            verticalDelTablero = verticalDelTablero.GetLength() > 1e-6 ? verticalDelTablero.Normalize() : lateral.CrossProduct(n).Normalize();

            // El apoyo del riel se desplaza hacia +n el ancho del ala.
            var apoyoRiel = apoyo + n * ALA_RIEL * FT_M;
            // The foot pin sits 48 mm above the floor point, so length and axis are measured pin
            // to rail and not floor to panel.
            var pinBase = piso + XYZ.BasisZ * 0.048 * FT_M;
            var delPinAlRiel = apoyoRiel - pinBase;
            var largoM = delPinAlRiel.GetLength() / FT_M;
            if (largoM < 0.5) return false;
            var e = delPinAlRiel.Normalize();

            // Horizontal heading of the brace used to orient the floor plate; a purely vertical
            // brace has none, so BasisX is used instead.
            var pInf = new XYZ(e.X, e.Y, 0);
            pInf = pInf.GetLength() > 1e-6 ? pInf.Normalize() : XYZ.BasisX;
            var dp = XYZ.BasisZ.CrossProduct(pInf).Normalize();

            // The outer tube runs from 35 mm to 56% of the length and the inner from 46% to 35 mm
            // short of the end, giving a 10% overlap. The hex nut straddles the 56% mark and the
            // cross pin sits at 66%. For a 2.0 m brace that puts the nut at 1.12 m and the pin at
            // 1.32 m.
            var sol = new List<Solid>
            {
                GeometriaMetal.Barra(piso, piso + XYZ.BasisZ * 0.008 * FT_M, 0.120, 0.180, pInf, mat), // asiento en el suelo
                GeometriaMetal.Cilindro(pinBase - dp * 0.030 * FT_M, pinBase + dp * 0.030 * FT_M, 0.008, gal), // pasador del gancho de pie
                GeometriaMetal.Barra(pinBase, pinBase + e * ALA_RIEL * FT_M, ALA_RIEL, HUECO_RIEL, dp, gal), // ala de pie

                GeometriaMetal.Cilindro(pinBase + e * 0.035 * FT_M, pinBase + e * (largoM * 0.56) * FT_M, rExt, mat, rExt - 0.0026),
                GeometriaMetal.Poligonal(pinBase + e * (largoM * 0.56 - 0.03) * FT_M, pinBase + e * (largoM * 0.56 + 0.035) * FT_M, rExt + 0.016, 6, fun),
                GeometriaMetal.Cilindro(pinBase + e * (largoM * 0.46) * FT_M, pinBase + e * (largoM - 0.035) * FT_M, rInt, gal, rInt - 0.0026),
                GeometriaMetal.Cilindro(pinBase + e * (largoM * 0.66) * FT_M - dp * 0.06 * FT_M, pinBase + e * (largoM * 0.66) * FT_M + dp * 0.06 * FT_M, 0.006, gal),

                GeometriaMetal.Barra(pinBase + e * (largoM - ALA_RIEL) * FT_M, apoyoRiel, ALA_RIEL, HUECO_RIEL, lateral, gal), // ala de cabeza
                GeometriaMetal.Cilindro(apoyoRiel - lateral * 0.03 * FT_M, apoyoRiel + lateral * 0.03 * FT_M, 0.008, gal), // pasador del gancho del riel

                GeometriaMetal.Barra(apoyo, apoyo + n * 0.008 * FT_M, 0.100, 0.140, verticalDelTablero, gal)
            };

            // Mirrored pairs: ribs on the floor plate, ribs on the panel plate, and hex bolts 68
            // mm either side of the brace along its heading.
            foreach (var s in new[] { -1, 1 })
            {
                var inferior = piso + dp * s * 0.019 * FT_M + XYZ.BasisZ * 0.008 * FT_M;
                sol.Add(GeometriaMetal.Barra(inferior, inferior + XYZ.BasisZ * 0.06 * FT_M, 0.006, HOLGURA_NERVIO, pInf, mat));

                var superior = apoyo + lateral * s * 0.019 * FT_M + n * 0.008 * FT_M;
                sol.Add(GeometriaMetal.Barra(superior, superior + n * 0.05 * FT_M, 0.006, HOLGURA_NERVIO, verticalDelTablero, gal));

                var cruzado = piso + pInf * s * 0.068 * FT_M + XYZ.BasisZ * 0.008 * FT_M;
                sol.Add(GeometriaMetal.Poligonal(cruzado, cruzado + XYZ.BasisZ * 0.012 * FT_M, 0.012, 6, gal));
            }
            if (!Libre(sol)) return false;
            // Null solids are dropped before creation. The weight estimate is 5.2 kg per metre
            // plus 3.5 kg, so a 2.0 m brace gives 13.9 kg.
            writer.Crear(sol.Where(x => x != null).Cast<Solid>().ToList(), PiezaMetal.Aplomador, string.Format(CultureInfo.InvariantCulture, "L={0:0.00} m", largoM), rol, 0, largoM * 5.2 + 3.5, 1, 7850);
            return true;
        }

        /// <summary>
        /// Props shorter than 0.3 m are skipped without notice. With horquilla the head is a fork
        /// aligned to dirHorquilla, or to BasisX when that is null; otherwise it is a square plate
        /// across the axis.
        /// </summary>
        private void Puntal(XYZ pie, XYZ cabeza, PiezaMetal pieza, string rol, double rExt, double rInt, bool horquilla, XYZ dirHorquilla = null)
        {
            var eje = cabeza - pie;
            var largoM = eje.GetLength() / FT_M;
            if (largoM < 0.3) return;
            eje = eje.Normalize();
            var mat = MaterialOf(AcabadoMetal.Puntal);
            var gal = MaterialOf(AcabadoMetal.Galvanizado);
            var fun = MaterialOf(AcabadoMetal.Fundicion);
            // Horizontal direction across the axis for the cross pin; near-vertical axes, with |Z|
            // of 0.95 or more, make the cross product degenerate, so BasisX is used.
            var otro = Math.Abs(eje.Z) < 0.95 ? eje.CrossProduct(XYZ.BasisZ).Normalize() : XYZ.BasisX;
            // Pie y cabeza van empotrados 8 mm en el sólido vecino.
            const double EMPOTRE = 0.008;
            var sol = new List<Solid>
            {
                GeometriaMetal.Barra(pie, pie + XYZ.BasisZ * EMPOTRE * FT_M, 0.150, 0.150, XYZ.BasisX, mat),
                GeometriaMetal.Cilindro(pie + eje * EMPOTRE * FT_M, pie + eje * (largoM * 0.56) * FT_M, rExt, mat, rExt - 0.0026),
                GeometriaMetal.Poligonal(pie + eje * (largoM * 0.56 - 0.03) * FT_M, pie + eje * (largoM * 0.56 + 0.035) * FT_M, rExt + 0.016, 6, fun),
                GeometriaMetal.Cilindro(pie + eje * (largoM * 0.46) * FT_M, pie + eje * (largoM - EMPOTRE) * FT_M, rInt, gal, rInt - 0.0026),
                GeometriaMetal.Cilindro(pie + eje * (largoM * 0.66) * FT_M - otro * HOLGURA_NERVIO * FT_M, pie + eje * (largoM * 0.66) * FT_M + otro * HOLGURA_NERVIO * FT_M, 0.007, gal)
            };
            if (horquilla)
            {
                // Horquilla galvanizada: placa de apoyo y dos orejas laterales
                var hor = (dirHorquilla ?? XYZ.BasisX).Normalize();
                var perp = XYZ.BasisZ.CrossProduct(hor).Normalize();
                // The fork plate lies just below the head point and its two ears stand 60 mm
                // either side, perpendicular to the fork direction.
                sol.Add(GeometriaMetal.Barra(cabeza - XYZ.BasisZ * EMPOTRE * FT_M, cabeza, 0.160, 0.120, hor, gal));
                foreach (var s in new[] { -1, 1 })
                {
                    var can = cabeza + perp * s * 0.060 * FT_M;
                    sol.Add(GeometriaMetal.Barra(can, can + XYZ.BasisZ * 0.100 * FT_M, 0.006, 0.120, hor, gal));
                }
            }
            else
            {
                sol.Add(GeometriaMetal.Barra(cabeza - eje * EMPOTRE * FT_M, cabeza, 0.120, 0.120, XYZ.BasisZ, gal));
            }
            if (!Libre(sol)) return;
            var reglas = ReglasMetal.Puntal(largoM);
            // Props of type Puntal are labelled with the model name and adjustable range that
            // ReglasMetal returns for the length; other pieces get only their measured length.
            var desc = pieza == PiezaMetal.Puntal
                ? reglas.Item3 + " (" + reglas.Item1.ToString("0.00", CultureInfo.InvariantCulture) + "-" + reglas.Item2.ToString("0.00", CultureInfo.InvariantCulture) + " m)"
                : string.Format(CultureInfo.InvariantCulture, "L={0:0.00} m", largoM);
            writer.Crear(sol.Where(x => x != null).Cast<Solid>().ToList(), pieza, desc, rol, 0, -1, 1, 7850);
        }

        private void Estacas(List<CaraMetal> caras)
        {
            var mat = MaterialOf(AcabadoMetal.Barra);
            var gal = MaterialOf(AcabadoMetal.Galvanizado);
            // Driven depth is never below 0.2 m, whatever the option says.
            var hinca = Math.Max(0.2, options.HincadoM);
            // Empty regions are skipped. The counter i restarts for each face, so the alternation
            // of squares is counted per face.
            foreach (var c in caras.Where(x => !x.Region.Vacia))
            {
                var altoM = c.Region.VMax - c.Region.VMin;
                var vBase = Thickness + 0.0275;
                // Stake positions along U start from 0.12 m edge margins, with spacing of at least
                // 0.3 m.
                var us = RepartoModular.Separados(c.Region.UMin, c.Region.UMax, 0.12, Math.Max(0.3, options.SeparacionEstacaM));
                var i = 0;
                foreach (var u in us)
                {
                    // La estaca asoma 5 cm sobre la cara y acaba en punta cónica.
                    var punta = c.Marco.P(u, c.Region.VMin - hinca, vBase);
                    var asoma = c.Marco.P(u, c.Region.VMax + 0.05, vBase);
                    AlLote(PiezaMetal.Estaca,
                        new[]{ GeometriaMetal.Cilindro(punta, asoma, 0.0125, mat),
                               GeometriaMetal.Cono(punta, punta - XYZ.BasisZ * ALA_RIEL * FT_M, 0.0125, 0.002, mat),
                               GeometriaMetal.Caja(c.Marco, u - 0.030, u + 0.030, c.Region.VMax - HOLGURA_NERVIO, c.Region.VMax - 0.02, Thickness, vBase + 0.02, gal)
                        }, (altoM + hinca + 0.05) * 3.85, $"Ø25", 1);

                    // En zapatas de 45 cm o más, una de cada dos estacas lleva escuadra.
                    if (altoM >= 0.45 && i++ % 2 == 0 && options.Modulo == ModuloMetal.Zapata)
                    {
                        var top = c.Marco.P(u, c.Region.VMax - 0.06, vBase + 0.02);
                        // The square's foot moves out from the face by 0.35 m plus half the face
                        // height, so a 0.60 m face puts it 0.65 m beyond the stake line.
                        var pie = c.Marco.P(u, c.Region.VMin, vBase + 0.35 + 0.5 * altoM);
                        AlLote(PiezaMetal.Escuadra, new[] { GeometriaMetal.Cilindro(pie, top, 0.017, gal, 0.0145), GeometriaMetal.Cilindro(pie - XYZ.BasisZ * hinca * FT_M, pie + XYZ.BasisZ * 0.05 * FT_M, 0.0125, mat) },
                            top.DistanceTo(pie) / FT_M * 3.1 + 2.5, "Ø34", 1);
                    }
                }
            }
        }

        // Separador entre dos caras paralelas
        private void Separadores(CaraMetal a, List<CaraMetal> caras)
        {
            // The partner is the first other non-empty face whose normal is nearly opposite. The
            // object casts make this a reference comparison.
            var par = caras.FirstOrDefault(o => (object)o != (object)a && !o.Region.Vacia && o.Normal.DotProduct(a.Normal) < -0.99);
            if (par == null) return;
            // Gap width is the distance between the two face origins measured along a's normal;
            // gaps over 1.5 m get no spacers.
            var anchoM = Math.Abs((par.Marco.Origen - a.Marco.Origen).DotProduct(a.Normal)) / FT_M;
            if (anchoM > 1.5) return;
            var gal = MaterialOf(AcabadoMetal.Galvanizado);
            var col = a.Region.VMax + 0.012;
            foreach (var u in RepartoModular.Separados(a.Region.UMin, a.Region.UMax, 0.30, 1))
            {
                // The bar runs from 3 cm outside face a's panel to 3 cm outside the opposite
                // panel, 12 mm above the top of the region, with a 10 cm drop leg at each end.
                var p0 = a.Marco.P(u, col, Thickness + 0.03);
                var p1 = a.Marco.P(u, col, -(anchoM + Thickness + 0.03));
                AlLote(PiezaMetal.Separador, new[] { GeometriaMetal.Barra(p0, p1, ALA_RIEL, 0.008, XYZ.BasisZ, gal), GeometriaMetal.Barra(p0, p0 - XYZ.BasisZ * 0.10 * FT_M, ALA_RIEL, 0.008, a.Normal, gal), GeometriaMetal.Barra(p1, p1 - XYZ.BasisZ * 0.10 * FT_M, ALA_RIEL, 0.008, a.Normal, gal) },
                    (anchoM + 2 * Thickness + 0.26) * 2.5, "40x8", 1);
            }
        }

        /// <summary>
        /// An obstacle needs clearance unless it is formwork or a thin finish; in Completo mode,
        /// architectural walls are also exempt.
        /// </summary>
        private bool NeedsClearance(EncofraObstaculo o) => !o.EsEncofrado && !EsAcabadoDelgado(o) && (!options.Completo || !EsMuroDeArquitectura(o));

        /// <summary>
        /// Accumulates one kind of piece: its solids, count, total weight and size label.
        /// </summary>
        private sealed class Lote
        {
            public int Cantidad;
            public double PesoKg;
            public readonly List<Solid> Solidos = new List<Solid>();
            public string Medida = string.Empty;
        }

        /// <summary>
        /// Two faces paired with a vertical range Z0 to Z1, a U position on A and a sign for A.
        /// </summary>
        private sealed class Solape
        {
            public int SignoA;
            public double UA;
            public double Z0;
            public double Z1;
            public CaraMetal A = null;
            public CaraMetal B = null;
        }

        /// <summary>
        /// A tie between faces A and B, held as a 2D point on each face and the matching 3D points,
        /// which start at the origin.
        /// </summary>
        private sealed class Amarre
        {
            public Point2D EnA;
            public Point2D EnB;
            public CaraMetal A = null;
            public CaraMetal B = null;
            public XYZ Pa = XYZ.Zero;
            public XYZ Pb = XYZ.Zero;
        }

        /// <summary>
        /// Faces A and B joined at height Z.
        /// </summary>
        private sealed class Yugo
        {
            public double Z;
            public CaraMetal A = null;
            public CaraMetal B = null;
        }
    }
}
