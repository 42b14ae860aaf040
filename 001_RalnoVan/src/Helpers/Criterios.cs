/*
 * The rules of the automatic rebar job that turn a reading into a decision: which walls are
 * plates and which foundations are piles, which proposal governs a run of pieces, how a proposal
 * fills a copy of the saved settings of its kind, and the short texts of the confirmation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalnoVan.Models;

namespace RalnoVan.Helpers
{
    public static class Criterios
    {
        /// <summary>
        /// A shear or combined structural wall, or one whose type is named a plate, is a plate.
        /// </summary>
        public static bool EsPlaca(bool estructural, string? nombreTipo)
            => estructural || (nombreTipo?.IndexOf("placa", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;

        /// <summary>A foundation at least three times as tall as its widest plan side is a pile.</summary>
        public static bool EsPilote(double alto, double ancho) => ancho > 0 && alto >= 3 * ancho;

        /// <summary>The proposal with the most steel governs; null when none was made.</summary>
        public static T? Gobernante<T>(IEnumerable<T?> propuestas) where T : ShapeSnapshot
            => propuestas.Where(p => p is not null).OrderByDescending(p => p!.AreaMm2).FirstOrDefault();

        public static ColumnRebarConfig? Configurar(ShapeSnapshot p, ColumnRebarConfig preferencias)
            => Columna(p, preferencias, (c, barra, n, estribo, patron) => { c.MainBarType = barra; c.NumberOfBars = n; c.StirrupBarType = estribo; c.StirrupSpacing = patron; });

        public static RoundColumnRebarConfig? Configurar(ShapeSnapshot p, RoundColumnRebarConfig preferencias)
            => Columna(p, preferencias, (c, barra, n, espiral, patron) => { c.MainBarType = barra; c.NumberOfBars = n; c.SpiralBarType = espiral; c.StirrupSpacing = patron; });

        public static LColumnRebarConfig? Configurar(ShapeSnapshot p, LColumnRebarConfig preferencias)
            => Columna(p, preferencias, (c, barra, n, estribo, patron) => { c.MainBarType = barra; c.NumberOfBars = n; c.StirrupBarType = estribo; c.StirrupSpacing = patron; });

        public static TColumnRebarConfig? Configurar(ShapeSnapshot p, TColumnRebarConfig preferencias)
            => Columna(p, preferencias, (c, barra, n, estribo, patron) => { c.MainBarType = barra; c.NumberOfBars = n; c.StirrupBarType = estribo; c.StirrupSpacing = patron; });

        /// <summary>
        /// A copy of the saved column settings with the proposal's bars, tie and pattern. Hand
        /// edits of another column's section (L and T) don't carry over to this one.
        /// </summary>
        private static T? Columna<T>(ShapeSnapshot p, T preferencias, Action<T, string, int, string, string> poner) where T : class, IColumnaApilable, new()
        {
            if (!Completa(p)) return null;
            var cfg = Copia(preferencias);
            cfg.OlvidarSeccionManual();
            poner(cfg, p.Barra.Name, p.Cantidad, p.Estribo.Name, Patron(p.PasoMm));
            return cfg;
        }

        public static BeamRebarConfig? Configurar(PropuestaViga p, BeamRebarConfig preferencias, FormaDeRefuerzo? datos)
        {
            if (!Completa(p) || string.IsNullOrEmpty(p.Superior.Name)) return null;
            var cfg = Copia(preferencias);
            if (datos is not null) cfg.Cover = datos.Recubrimiento(TipoDePieza.Viga);
            cfg.TopMainDiameter = p.Superior.Name; cfg.TopMainCount = p.CantidadSuperior;
            cfg.BotMainDiameter = p.Barra.Name; cfg.BotMainCount = p.Cantidad;
            cfg.StirrupDiameter = p.Estribo.Name; cfg.StirrupSpacing = Patron(p.PasoMm);
            // A custom leg never exceeds what fits in the beam read.
            if (datos is not null && datos.PataMaximaMm > 0 && cfg.CustomLegMm > datos.PataMaximaMm) cfg.CustomLegMm = datos.PataMaximaMm;
            return cfg;
        }

        public static FootingRebarConfig? Configurar(PropuestaMalla? p, FootingRebarConfig preferencias)
        {
            if (p is null || string.IsNullOrEmpty(p.Inferior.Barra.Name)) return null;
            var cfg = Copia(preferencias);
            cfg.EnableBottomLayer = true;
            cfg.BottomBarDiameter = p.Inferior.Barra.Name; cfg.BottomSpacing = p.Inferior.SeparacionMm;
            if (cfg.EnableTopLayer) { cfg.TopBarDiameter = p.Superior.Barra.Name; cfg.TopSpacing = p.Superior.SeparacionMm; }
            return cfg;
        }

        public static SlabRebarConfig? Configurar(PropuestaMalla? p, FormaDeRefuerzo datos, SlabRebarConfig preferencias)
        {
            if (p is null || string.IsNullOrEmpty(p.Inferior.Barra.Name)) return null;
            var cfg = Copia(preferencias);
            cfg.Cover = datos.Recubrimiento(TipoDePieza.Losa);
            cfg.EnableBottomLayer = true;
            cfg.BotDiameter = p.Inferior.Barra.Name; cfg.BotSpacing = p.Inferior.SeparacionMm;
            cfg.TopDiameter = p.Superior.Barra.Name; cfg.TopSpacing = p.Superior.SeparacionMm;
            return cfg;
        }

        /// <summary>
        /// The wall settings hold one bar and one spacing: the layer with more steel per metre
        /// gives them, so both directions get at least their minimum.
        /// </summary>
        public static WallRebarConfig? Configurar(PropuestaMuro? p, WallRebarConfig preferencias)
        {
            if (p is null || string.IsNullOrEmpty(p.Horizontal.Barra.Name)) return null;
            var cfg = Copia(preferencias);
            var capa = PorMetro(p.Horizontal) >= PorMetro(p.Vertical) ? p.Horizontal : p.Vertical;
            cfg.Diameter = capa.Barra.Name; cfg.Spacing = capa.SeparacionMm;
            return cfg;
        }

        public static PlacaRebarConfig? Configurar(PropuestaPlaca? p, PlacaRebarConfig preferencias)
        {
            if (p is null || !Completa(p)) return null;
            var cfg = Copia(preferencias);
            cfg.MainBarType = p.Barra.Name; cfg.NumberOfBars = p.Cantidad;
            cfg.StirrupBarType = p.Estribo.Name; cfg.StirrupSpacing = Patron(p.PasoMm);
            cfg.WebBarType = p.Alma.Barra.Name; cfg.WebSpacingMm = p.Alma.SeparacionMm;
            return cfg;
        }

        public static BorePileRebarConfig? Configurar(ShapeSnapshot? p, BorePileRebarConfig preferencias)
        {
            if (p is null || !Completa(p)) return null;
            var cfg = Copia(preferencias);
            cfg.MainBarType = p.Barra.Name; cfg.NumberOfBars = p.Cantidad;
            cfg.SpiralBarType = p.Estribo.Name; cfg.SpiralSpacing = p.PasoMm;
            return cfg;
        }

        public static StairRebarConfig? Configurar(PropuestaEscalera? p, FormaDeRefuerzo datos, StairRebarConfig preferencias)
        {
            if (p is null || string.IsNullOrEmpty(p.Longitudinal.Barra.Name)) return null;
            // Same settings class as the saved one, so a winder or spiral keeps its kind.
            var cfg = (StairRebarConfig)Activator.CreateInstance(preferencias.GetType());
            cfg.CopiarDe(preferencias);
            cfg.SlabThickness = datos.PeraltoMm;
            cfg.LongDiameter = p.Longitudinal.Barra.Name; cfg.LongSpacing = p.Longitudinal.SeparacionMm;
            cfg.DistDiameter = p.Reparto.Barra.Name; cfg.DistSpacing = p.Reparto.SeparacionMm;
            return cfg;
        }

        /// <summary>The piece's measures: "Ø600" for round pieces, "300 x 500" otherwise.</summary>
        public static string Describir(FormaDeRefuerzo d)
            => d.Circular ? "Ø" + Mm(d.PeraltoMm) : Mm(d.AnchoMm) + " x " + Mm(d.PeraltoMm);

        public static string Describir(ShapeSnapshot p, string estribos) => Texto(p, estribos);

        public static string Texto(ShapeSnapshot p, string estribos)
            => p.Cantidad + " " + p.Barra.Name + " + " + estribos + " " + p.Estribo.Name + " " + Patron(p.PasoMm);

        public static string Texto(BeamRebarConfig cfg, PropuestaViga p, string estribos)
            => cfg.TopMainCount + " " + cfg.TopMainDiameter + " / " + cfg.BotMainCount + " " + cfg.BotMainDiameter
               + " + " + estribos + " " + cfg.StirrupDiameter + " " + cfg.StirrupSpacing;

        public static string Texto(CapaDeAcero capa) => capa.Barra.Name + " @ " + Mm(capa.SeparacionMm);

        public static string Texto(PropuestaPlaca p, string borde, string alma)
            => borde + " " + p.Cantidad + " " + p.Barra.Name + " / " + alma + " " + Texto(p.Alma);

        /// <summary>
        /// Spacing pattern of ties and stirrups: the first at 5 cm, then the spacing given as the
        /// rest, e.g. 200 mm gives "1@0.05, R@0.20".
        /// </summary>
        public static string Patron(double pasoMm)
            => "1@0.05, R@" + (pasoMm / 1000).ToString("0.00", CultureInfo.InvariantCulture);

        private static bool Completa(ShapeSnapshot p)
            => p.Cantidad > 0 && !string.IsNullOrEmpty(p.Barra.Name) && !string.IsNullOrEmpty(p.Estribo.Name) && p.PasoMm > 0;

        private static double PorMetro(CapaDeAcero c) => c.SeparacionMm > 0 ? c.Barra.AreaMm2 * 1000 / c.SeparacionMm : 0;

        private static string Mm(double v) => Math.Round(v).ToString(CultureInfo.InvariantCulture);

        /// <summary>A fresh settings object with the saved values, so the saved one stays as it is.</summary>
        private static T Copia<T>(T preferencias) where T : class, new()
        {
            var cfg = new T();
            CopiaDeConfig.Copiar(cfg, preferencias);
            return cfg;
        }
    }
}
