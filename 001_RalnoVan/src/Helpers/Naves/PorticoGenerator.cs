/*
 * The frames of a shed. AlineacionCanonica lays the shed on its supports: of the supports' two
 * principal plan axes, the one with more rows of supports along it runs along the shed (the longer
 * one when both have as many); supports within the tolerance along the shed are one row, i.e. one
 * frame; the two extreme rows across are the sides.
 * Porticos then gives, for every frame, the feet of its two columns and its roof line from eave to
 * eave, by typology: two slopes meeting at mid-span, one slope rising from the first side to the
 * second, or a parabolic arch in SegmentosArco pieces. Three- and four-slope sheds keep two-slope
 * frames; their hips lie at the ends, outside the frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Models;

namespace RalnoVan.Helpers.Naves
{
    public static class PorticoGenerator
    {
        /// <summary>Null with fewer than two supports or when they stand on one line (no span).</summary>
        public static NaveAlignment? AlineacionCanonica(IList<BuildComponentAdapter> soportes, NaveIndustrialConfig config, double tolFt)
        {
            if (soportes.Count < 2) return null;
            double cx = soportes.Average(s => s.Pie.X), cy = soportes.Average(s => s.Pie.Y);
            double sxx = 0, syy = 0, sxy = 0;
            foreach (var s in soportes)
            {
                double dx = s.Pie.X - cx, dy = s.Pie.Y - cy;
                sxx += dx * dx; syy += dy * dy; sxy += dx * dy;
            }
            double ang = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
            var u = new XYZ(Math.Cos(ang), Math.Sin(ang), 0);
            // Each frame stands on two supports, one per side, while each side holds one per frame: the
            // length runs along the axis with more rows of supports; with as many rows both ways, along the longer one.
            var w = new XYZ(-u.Y, u.X, 0);
            if (Filas(soportes, w, tolFt) > Filas(soportes, u, tolFt)) u = w;
            // Canonical sense: the length axis points to +X (or +Y when it runs along Y).
            if (u.X < -1e-9 || Math.Abs(u.X) <= 1e-9 && u.Y < 0) u = u.Negate();
            var v = new XYZ(-u.Y, u.X, 0);

            var s0 = soportes.Select(s => (s, a: s.Pie.DotProduct(u), b: s.Pie.DotProduct(v))).ToList();
            double minA = s0.Min(x => x.a), minB = s0.Min(x => x.b), maxB = s0.Max(x => x.b);
            if (maxB - minB <= tolFt) return null;

            var al = new NaveAlignment
            {
                EjeLargo = u,
                EjeLuz = v,
                LuzFt = maxB - minB,
                BaseZ = soportes.Min(s => s.Pie.Z),
            };
            al.Origen = u * minA + v * minB;
            al.Origen = new XYZ(al.Origen.X, al.Origen.Y, al.BaseZ);
            foreach (var a in s0.Select(x => x.a - minA).OrderBy(a => a))
                if (al.Estaciones.Count == 0 || a - al.Estaciones[al.Estaciones.Count - 1] > tolFt) al.Estaciones.Add(a);
            if (al.Estaciones.Count == 1) al.Estaciones.Add(0);   // one row across: a shed of no length

            var lado1 = s0.Where(x => x.s.IsColumn && x.b - minB <= tolFt).ToList();
            var lado2 = s0.Where(x => x.s.IsColumn && maxB - x.b <= tolFt).ToList();
            if (lado1.Count > 0) al.AleroLado1Z = lado1.Average(x => x.s.TopeFt);
            if (lado2.Count > 0) al.AleroLado2Z = lado2.Average(x => x.s.TopeFt);
            if (al.AleroLado1Z.HasValue && al.AleroLado2Z.HasValue && Math.Abs(al.AleroLado2Z.Value - al.AleroLado1Z.Value) > tolFt)
                al.SlopeFromColumnsPct = Math.Abs(al.AleroLado2Z.Value - al.AleroLado1Z.Value) / al.LuzFt * 100;
            return al;
        }

        private static int Filas(IList<BuildComponentAdapter> soportes, XYZ eje, double tolFt)
        {
            int filas = 0; double ultima = double.MinValue;
            foreach (var a in soportes.Select(s => s.Pie.DotProduct(eje)).OrderBy(a => a))
                if (a - ultima > tolFt) { filas++; ultima = a; }
            return filas;
        }

        /// <summary>
        /// Stations of the frames: the supports' rows when the config uses the real positions,
        /// otherwise the length split evenly at no more than the frame spacing.
        /// </summary>
        public static List<double> Estaciones(NaveAlignment al, NaveIndustrialConfig config)
        {
            if (config.UsarPosicionesReales || al.LargoFt <= 0) return al.Estaciones.Distinct().ToList();
            int vanos = Math.Max(1, (int)Math.Ceiling(al.LargoFt / config.SeparacionPorticosFt - 1e-9));
            return Enumerable.Range(0, vanos + 1).Select(i => al.LargoFt * i / vanos).ToList();
        }

        /// <summary>
        /// For each frame: the two column feet (on the terrain when a probe is given) and the roof line
        /// from the first eave to the second.
        /// </summary>
        public static List<(XYZ Pie1, XYZ Pie2, List<XYZ> Cubierta)> Porticos(NaveAlignment al, NaveIndustrialConfig config, TopographySonda? sonda = null)
        {
            double luz = al.LuzFt;
            double alero1 = al.AleroLado1Z ?? al.AleroLado2Z ?? al.BaseZ + config.SobrecimientoFt + config.AlturaAleroFt;
            double alero2 = config.Tipologia == NaveTipologia.UnAgua && al.AleroLado2Z.HasValue ? al.AleroLado2Z.Value
                : config.Tipologia == NaveTipologia.UnAgua ? alero1 + luz * Pendiente(al, config)
                : alero1;
            var salida = new List<(XYZ, XYZ, List<XYZ>)>();
            foreach (double st in Estaciones(al, config))
            {
                var p1 = al.Origen + al.EjeLargo * st;
                var p2 = p1 + al.EjeLuz * luz;
                XYZ En(double t, double z) { var q = p1 + al.EjeLuz * t; return new XYZ(q.X, q.Y, z); }
                var cubierta = new List<XYZ>();
                switch (config.Tipologia)
                {
                    case NaveTipologia.UnAgua:
                        cubierta.Add(En(0, alero1)); cubierta.Add(En(luz, alero2));
                        break;
                    case NaveTipologia.Parabolica:
                        double flecha = config.FlechaAutomatica ? luz / 10 : config.FlechaArcoFt;
                        int n = Math.Max(2, config.SegmentosArco);
                        for (int i = 0; i <= n; i++)
                        {
                            double t = luz * i / n, x = 2 * t / luz - 1;
                            cubierta.Add(En(t, alero1 + flecha * (1 - x * x)));
                        }
                        break;
                    default:
                        cubierta.Add(En(0, alero1));
                        cubierta.Add(En(luz / 2, alero1 + luz / 2 * Pendiente(al, config)));
                        cubierta.Add(En(luz, alero2));
                        break;
                }
                double z1 = sonda?.ElevacionEn(p1) ?? al.BaseZ, z2 = sonda?.ElevacionEn(p2) ?? al.BaseZ;
                salida.Add((new XYZ(p1.X, p1.Y, z1), new XYZ(p2.X, p2.Y, z2), cubierta));
            }
            return salida;
        }

        /// <summary>Roof slope as a ratio: the one the columns fix when the config leaves it automatic, else the config's.</summary>
        private static double Pendiente(NaveAlignment al, NaveIndustrialConfig config) =>
            config.PendienteAutomatica && al.SlopeFromColumnsPct.HasValue ? al.SlopeFromColumnsPct.Value / 100 : config.Pendiente;
    }
}
