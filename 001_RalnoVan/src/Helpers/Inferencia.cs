/*
 * Proposes the steel of one piece from its measures and the bar sizes the document holds, by the
 * minimum amounts of ACI 318: columns 1 % of the gross area (piles 0.5 %), beams 1.4/fy·b·d on each
 * face, footings, slabs and stair flights 0.0018 of the thickness, walls 0.0020 horizontal and
 * 0.0012 vertical, plate webs 0.0025 both ways with 1 % in their edges. Bars are taken thinnest
 * first, so the proposal is the lightest one that meets the spacing limits. A piece no bar fits
 * gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalnoVan.Models;

namespace RalnoVan.Helpers
{
    public static class Inferencia
    {
        /// <summary>Minimum steel ratio of beams, 1.4/fy with fy = 420 MPa.</summary>
        private const double CuantiaVigaMin = 1.4 / 420.0;
        private const double CuantiaLosa = 0.0018;

        public static ShapeSnapshot? Columna(FormaDeRefuerzo d)
        {
            if (d.AnchoMm <= 0 || d.PeraltoMm <= 0) return null;
            double rec = d.Recubrimiento(TipoDePieza.Columna);
            double area = d.Circular ? Math.PI * d.PeraltoMm * d.PeraltoMm / 4 : d.AreaMm2;
            // One bar in each corner of the section: 4 for a rectangle, 6 for an L, 8 for a T,
            // and 6 around a circle.
            int minimo = d.Circular ? 6 : d.Seccion switch { TipoDeSeccion.L => 6, TipoDeSeccion.T => 8, _ => 4 };
            double perimetro = d.Circular ? Math.PI * (d.PeraltoMm - 2 * rec) : 2 * (d.AnchoMm + d.PeraltoMm - 4 * rec);
            var propuesta = Principal(d.Barras, 0.01 * area, minimo, perimetro, !d.Circular, 16);
            if (propuesta is null) return null;
            Confinar(propuesta, d.Barras, Math.Min(d.AnchoMm, d.PeraltoMm), 16);
            propuesta.Fuente = "ACI 318 10.6.1";
            return propuesta;
        }

        public static PropuestaViga? Viga(FormaDeRefuerzo d)
        {
            if (d.AnchoMm <= 0 || d.PeraltoMm <= 0) return null;
            double rec = d.Recubrimiento(TipoDePieza.Viga);
            double util = d.PeraltoMm - rec - 10 - 8;
            double asMin = CuantiaVigaMin * d.AnchoMm * util;
            // The bars of one face fit across the width inside the cover and a 10 mm stirrup.
            double ancho = d.AnchoMm - 2 * rec - 20;
            var inferior = Principal(d.Barras, asMin, 2, ancho, false, 12, unaCara: true);
            if (inferior is null) return null;
            var viga = new PropuestaViga
            {
                Barra = inferior.Barra, Cantidad = inferior.Cantidad,
                Superior = inferior.Barra, CantidadSuperior = inferior.Cantidad,
                Advertencia = inferior.Advertencia, Fuente = "ACI 318 9.6.1"
            };
            // Stirrups at d/2, never wider than 600 mm.
            Confinar(viga, d.Barras, Math.Min(util / 2, 600), 0);
            return viga;
        }

        public static PropuestaMalla? Zapata(FormaDeRefuerzo d)
        {
            var capa = Malla(d.Barras, CuantiaLosa * d.PeraltoMm * 1000, Math.Min(3 * d.PeraltoMm, 450), 12);
            return capa is null ? null : new PropuestaMalla { Inferior = capa, Superior = capa };
        }

        public static PropuestaMalla? Losa(FormaDeRefuerzo d)
        {
            var capa = Malla(d.Barras, CuantiaLosa * d.PeraltoMm * 1000, Math.Min(3 * d.PeraltoMm, 450), 8);
            return capa is null ? null : new PropuestaMalla { Inferior = capa, Superior = capa };
        }

        public static PropuestaEscalera? Escalera(FormaDeRefuerzo d)
        {
            double area = CuantiaLosa * d.PeraltoMm * 1000;
            double tope = Math.Min(3 * d.PeraltoMm, 450);
            var longitudinal = Malla(d.Barras, area, tope, 12);
            var reparto = Malla(d.Barras, area, tope, 8);
            return longitudinal is null || reparto is null ? null : new PropuestaEscalera { Longitudinal = longitudinal, Reparto = reparto };
        }

        public static PropuestaMuro? Muro(FormaDeRefuerzo d)
        {
            // Walls thicker than 250 mm take two curtains, each with half the steel.
            int cortinas = d.AnchoMm > 250 ? 2 : 1;
            double tope = Math.Min(3 * d.AnchoMm, 450);
            var horizontal = Malla(d.Barras, 0.0020 * d.AnchoMm * 1000 / cortinas, tope, 8);
            var vertical = Malla(d.Barras, 0.0012 * d.AnchoMm * 1000 / cortinas, tope, 8);
            return horizontal is null || vertical is null ? null : new PropuestaMuro { Horizontal = horizontal, Vertical = vertical };
        }

        public static PropuestaPlaca? Placa(FormaDeRefuerzo d)
        {
            double espesor = d.PeraltoMm;
            if (espesor <= 0 || d.AnchoMm <= 0) return null;
            double rec = d.Recubrimiento(TipoDePieza.Placa);
            // Each edge element is as deep as the wall is thick and at least 300 mm long, never
            // more than a fifth of the plate.
            double largoBorde = Math.Min(Math.Max(espesor, 300), d.AnchoMm / 5);
            var borde = Principal(d.Barras, 0.01 * espesor * largoBorde, 4, 2 * (largoBorde + espesor - 4 * rec), true);
            var alma = Malla(d.Barras, 0.0025 * espesor * 1000 / 2, Math.Min(3 * espesor, 450), 8);
            if (borde is null || alma is null) return null;
            var placa = new PropuestaPlaca { Barra = borde.Barra, Cantidad = borde.Cantidad, Advertencia = borde.Advertencia, Alma = alma, Fuente = "ACI 318 18.10" };
            Confinar(placa, d.Barras, Math.Min(espesor, largoBorde), 16);
            return placa;
        }

        public static ShapeSnapshot? Pilote(FormaDeRefuerzo d)
        {
            if (d.PeraltoMm <= 0) return null;
            double rec = d.Recubrimiento(TipoDePieza.Pilote);
            double diametro = d.AnchoMm > 0 ? d.AnchoMm : d.PeraltoMm;
            var pilote = Principal(d.Barras, 0.005 * Math.PI * diametro * diametro / 4, 6, Math.PI * (diametro - 2 * rec), false, 16);
            if (pilote is null) return null;
            // The spiral keeps its pitch at 150 mm or less.
            Confinar(pilote, d.Barras, 150, 0);
            pilote.Fuente = "ACI 318 13.4";
            return pilote;
        }

        /// <summary>
        /// Thinnest bar (not under <paramref name="diametroMin"/> mm when such bars exist) whose
        /// count covers the area with a clear gap of 1.5 diameters (40 mm at least; 25 mm or one
        /// diameter for one face of a beam) along <paramref name="recorrido"/>. Columns and piles
        /// start at 16 mm bars. With none, the thickest bar is proposed with a warning.
        /// </summary>
        private static ShapeSnapshot? Principal(IReadOnlyList<BarSize> barras, double area, int minimo, double recorrido, bool par, double diametroMin = 12, bool unaCara = false)
        {
            var candidatas = barras.Where(b => b.DiameterMm >= diametroMin).ToList();
            if (candidatas.Count == 0) candidatas = barras.ToList();
            if (candidatas.Count == 0 || recorrido <= 0 || area <= 0) return null;

            ShapeSnapshot? ultima = null;
            foreach (var barra in candidatas)
            {
                int n = Math.Max(minimo, (int)Math.Ceiling(area / barra.AreaMm2));
                if (par && n % 2 == 1) n++;
                // A closed path has as many gaps as bars; a single face one less.
                int huecos = unaCara ? n - 1 : n;
                double paso = huecos > 0 ? recorrido / huecos : recorrido;
                ultima = new ShapeSnapshot { Barra = barra, Cantidad = n };
                if (paso - barra.DiameterMm >= Math.Max(40, 1.5 * barra.DiameterMm) || unaCara && paso - barra.DiameterMm >= Math.Max(25, barra.DiameterMm))
                    return ultima;
            }
            ultima!.Advertencia = ultima.Cantidad + " " + ultima.Barra.Name;
            return ultima;
        }

        /// <summary>
        /// The tie or spiral: 10 mm class for main bars up to 32 mm, 12 mm class above; spacing
        /// the limit given, or 16 main-bar and 48 tie diameters when <paramref name="veces"/> is
        /// set, rounded down to 25 mm and never under 50 mm.
        /// </summary>
        private static void Confinar(ShapeSnapshot propuesta, IReadOnlyList<BarSize> barras, double limite, double veces)
        {
            double minimo = propuesta.Barra.DiameterMm > 32 ? 12 : 9.5;
            propuesta.Estribo = barras.FirstOrDefault(b => b.DiameterMm >= minimo) ?? barras.Last();
            double paso = limite;
            if (veces > 0) paso = Math.Min(paso, Math.Min(veces * propuesta.Barra.DiameterMm, 48 * propuesta.Estribo.DiameterMm));
            propuesta.PasoMm = Math.Max(50, Math.Floor(paso / 25) * 25);
        }

        /// <summary>
        /// Mesh layer giving <paramref name="areaPorMetro"/> mm²/m: the thinnest bar (from
        /// <paramref name="diametroMin"/> mm when such bars exist) whose spacing, rounded down to
        /// 25 mm and capped at <paramref name="separacionMax"/>, stays at 100 mm or more.
        /// </summary>
        private static CapaDeAcero? Malla(IReadOnlyList<BarSize> barras, double areaPorMetro, double separacionMax, double diametroMin)
        {
            if (areaPorMetro <= 0 || separacionMax <= 0) return null;
            var candidatas = barras.Where(b => b.DiameterMm >= diametroMin).ToList();
            if (candidatas.Count == 0) candidatas = barras.ToList();
            CapaDeAcero? ultima = null;
            foreach (var barra in candidatas)
            {
                double separacion = Math.Min(separacionMax, Math.Floor(barra.AreaMm2 * 1000 / areaPorMetro / 25) * 25);
                ultima = new CapaDeAcero { Barra = barra, SeparacionMm = Math.Max(separacion, 50) };
                if (separacion >= 100) return ultima;
            }
            return ultima;
        }
    }
}
