/*
 * Stair and ramp reinforcement. Each piece is read as one or more sloped slab flights (a stair's
 * runs, tessellated chord by chord when a run is curved; a ramp's bounding box otherwise) plus its
 * landings. Plan turns one flight into bar sets, in feet: bottom longitudinal bars along the slope
 * with optional 90° legs at base and top, distribution bars across the width on top of them, and
 * top bars near each end or over the whole length. Each set is one shape-driven bar laid out as a
 * fixed number across the width (or along the slope); bars longer than the stock length are split
 * into lapped pieces (or butted with couplers) when laps are enabled. Landings get a flat bottom
 * mesh. Spacings and lapped pieces follow the special wall's rules (PlanArmadoMuro.Repartir,
 * PlanArmadoMuro.Piezas). The counts go into a ResultadoAcero for the command's summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.Services.MuroEspecial;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Armado de escaleras y rampas como losas inclinadas: acero longitudinal inferior,
    /// reparto transversal y acero superior en los extremos, con traslapes por longitud comercial.
    /// </summary>
    public sealed class AceroECuantias
    {
        private const double FtMm = 304.8;

        /// <summary>Espesor mínimo de la losa cuando la configuración no lo da (mm).</summary>
        private const double EspesorMinimoMm = 120.0;

        /// <summary>Longitud de la pata de 90°, en diámetros de barra.</summary>
        private const double PataDiametros = 12.0;

        private readonly Document _doc;

        public AceroECuantias(Document doc) => _doc = doc;

        /// <summary>Un tramo de losa: eje de su cara superior, del extremo bajo al alto, en pies.</summary>
        public readonly struct Tramo
        {
            public Tramo(XYZ inicio, XYZ fin, double ancho, double espesor)
            {
                Inicio = inicio; Fin = fin; Ancho = ancho; Espesor = espesor;
            }
            public XYZ Inicio { get; }
            public XYZ Fin { get; }
            public double Ancho { get; }
            public double Espesor { get; }
        }

        public enum Capa { Longitudinal, Reparto, Superior }

        /// <summary>
        /// Un conjunto de barras iguales: la primera barra va de Desde a Hasta, con patas hacia
        /// Interior, y se repite Cantidad veces cada Espaciado en la dirección Reparto.
        /// </summary>
        public sealed class Conjunto
        {
            public Capa Capa { get; set; }
            public XYZ Desde { get; set; }
            public XYZ Hasta { get; set; }
            public XYZ Interior { get; set; }
            public double PataInicio { get; set; }
            public double PataFin { get; set; }
            public double PataMaxima { get; set; }
            public XYZ Reparto { get; set; }
            public int Cantidad { get; set; }
            public double Espaciado { get; set; }
            public double Largo => Desde.DistanceTo(Hasta);
        }

        public ResultadoAcero GeneratePorPieza(IList<(Element pieza, Element host)> piezas, StairRebarConfig config)
            => Generar<ResultadoAcero>(piezas, config);

        public T Generar<T>(IList<(Element pieza, Element host)> piezas, StairRebarConfig config)
            where T : ResultadoAcero, new()
        {
            var r = new T();
            RebarBarType? tipoL = config.EnableLongitudinal ? RebarUtils.FindBarType(_doc, config.LongDiameter) : null;
            RebarBarType? tipoD = config.EnableDistribution ? RebarUtils.FindBarType(_doc, config.DistDiameter) : null;
            RebarBarType? tipoS = config.EnableTopBars ? RebarUtils.FindBarType(_doc, config.TopDiameter) : null;

            foreach (var (pieza, host) in piezas)
            {
                try
                {
                    List<List<Tramo>> tiros = Tiros(pieza, config, out int curvos);
                    List<Tramo> descansos = config.ReinforceLandings ? Descansos(pieza, config) : new List<Tramo>();
                    if (tiros.Count == 0 && descansos.Count == 0)
                    {
                        r.Rechazadas++;
                        r.Notas.Add(string.Format(Lang.Get("Stair_NoGeometry"), pieza.Name, pieza.Id.Valor()));
                        continue;
                    }
                    r.Tiros += tiros.Count;
                    r.TirosCurvos += curvos;

                    foreach (List<Tramo> tiro in tiros)
                        for (int i = 0; i < tiro.Count; i++)
                            foreach (Conjunto k in Plan(tiro[i], config, Diam(tipoL), Diam(tipoD), Diam(tipoS),
                                         i == 0, i == tiro.Count - 1, true))
                                Crear(k, Tipo(k.Capa, tipoL, tipoD, tipoS), host, config, r);

                    foreach (Tramo d in descansos)
                    {
                        r.Descansos++;
                        foreach (Conjunto k in Plan(d, config, Diam(tipoL), Diam(tipoD), 0, false, false, false))
                            Crear(k, Tipo(k.Capa, tipoL, tipoD, tipoS), host, config, r);
                    }
                }
                catch (Exception ex)
                {
                    r.Rechazadas++;
                    Log.Debug("AceroECuantias " + pieza.Id.Valor() + ": " + ex.Message);
                }
            }
            return r;
        }

        private static double Diam(RebarBarType? t) => t?.BarDiameterFt() ?? 0;

        private static RebarBarType? Tipo(Capa capa, RebarBarType? l, RebarBarType? d, RebarBarType? s) =>
            capa == Capa.Longitudinal ? l : capa == Capa.Reparto ? d : s;

        /// <summary>
        /// Espesor de la losa: el de la configuración o, si es cero, la luz horizontal entre 25
        /// redondeada a 10 mm, no menos de 120 mm.
        /// </summary>
        public static double EspesorFt(StairRebarConfig c, double luzHorizontalFt)
        {
            if (c.SlabThickness > 0) return c.SlabThickness / FtMm;
            double mm = Math.Ceiling(luzHorizontalFt * FtMm / 25.0 / 10.0) * 10.0;
            return Math.Max(EspesorMinimoMm, mm) / FtMm;
        }

        /// <summary>
        /// Los tiros de la pieza, cada uno como la lista de sus tramos rectos. Un tiro curvo se
        /// parte en cuerdas de su trayectoria.
        /// </summary>
        private List<List<Tramo>> Tiros(Element pieza, StairRebarConfig c, out int curvos)
        {
            curvos = 0;
            var tiros = new List<List<Tramo>>();
            if (pieza is Stairs escalera)
            {
                foreach (ElementId id in escalera.GetStairsRuns())
                {
                    if (_doc.GetElement(id) is not StairsRun tiro) continue;
                    var curvas = tiro.GetStairsPath().ToList();
                    if (curvas.Count == 0) continue;
                    if (curvas.Any(k => k is not Line)) curvos++;
                    var puntos = new List<XYZ>();
                    foreach (Curve k in curvas)
                        foreach (XYZ p in k is Line ? new List<XYZ> { k.GetEndPoint(0), k.GetEndPoint(1) } : k.Tessellate())
                            if (puntos.Count == 0 || !puntos[puntos.Count - 1].IsAlmostEqualTo(p))
                                puntos.Add(p);
                    var tramos = TramosDeTrayectoria(puntos, escalera.BaseElevation + tiro.BaseElevation,
                        escalera.BaseElevation + tiro.TopElevation, tiro.ActualRunWidth, c);
                    if (tramos.Count > 0) tiros.Add(tramos);
                }
                return tiros;
            }

            // Rampa u otra pieza: un solo tramo por la caja, subiendo en el sentido del eje largo.
            BoundingBoxXYZ? caja = pieza.get_BoundingBox(null);
            if (caja == null) return tiros;
            bool enX = caja.Max.X - caja.Min.X >= caja.Max.Y - caja.Min.Y;
            double luz = enX ? caja.Max.X - caja.Min.X : caja.Max.Y - caja.Min.Y;
            double ancho = enX ? caja.Max.Y - caja.Min.Y : caja.Max.X - caja.Min.X;
            double h = EspesorFt(c, luz);
            double medio = enX ? (caja.Min.Y + caja.Max.Y) / 2 : (caja.Min.X + caja.Max.X) / 2;
            XYZ a = enX ? new XYZ(caja.Min.X, medio, 0) : new XYZ(medio, caja.Min.Y, 0);
            XYZ b = enX ? new XYZ(caja.Max.X, medio, 0) : new XYZ(medio, caja.Max.Y, 0);
            var unico = TramosDeTrayectoria(new List<XYZ> { a, b }, Math.Min(caja.Min.Z + h, caja.Max.Z), caja.Max.Z, ancho, c, h);
            if (unico.Count > 0) tiros.Add(unico);
            return tiros;
        }

        /// <summary>
        /// Tramos rectos de una trayectoria en planta que sube linealmente con la longitud recorrida
        /// desde <paramref name="zInicio"/> hasta <paramref name="zFin"/>.
        /// </summary>
        public static List<Tramo> TramosDeTrayectoria(IList<XYZ> planta, double zInicio, double zFin,
            double ancho, StairRebarConfig c, double espesor = 0)
        {
            var tramos = new List<Tramo>();
            if (planta.Count < 2 || ancho <= 0) return tramos;
            var acumulado = new List<double> { 0 };
            for (int i = 1; i < planta.Count; i++)
                acumulado.Add(acumulado[i - 1] + Plano(planta[i]).DistanceTo(Plano(planta[i - 1])));
            double total = acumulado[acumulado.Count - 1];
            if (total <= 1e-6) return tramos;
            double h = espesor > 0 ? espesor : EspesorFt(c, total);
            for (int i = 1; i < planta.Count; i++)
            {
                double z0 = zInicio + (zFin - zInicio) * acumulado[i - 1] / total;
                double z1 = zInicio + (zFin - zInicio) * acumulado[i] / total;
                XYZ p0 = Plano(planta[i - 1]), p1 = Plano(planta[i]);
                if (p0.DistanceTo(p1) <= 1e-6) continue;
                tramos.Add(new Tramo(new XYZ(p0.X, p0.Y, z0), new XYZ(p1.X, p1.Y, z1), ancho, h));
            }
            return tramos;
        }

        private static XYZ Plano(XYZ p) => new XYZ(p.X, p.Y, 0);

        /// <summary>Descansos de una escalera como losas planas, por su caja.</summary>
        private List<Tramo> Descansos(Element pieza, StairRebarConfig c)
        {
            var salida = new List<Tramo>();
            if (pieza is not Stairs escalera) return salida;
            foreach (ElementId id in escalera.GetStairsLandings())
            {
                BoundingBoxXYZ? caja = _doc.GetElement(id)?.get_BoundingBox(null);
                if (caja == null) continue;
                bool enX = caja.Max.X - caja.Min.X >= caja.Max.Y - caja.Min.Y;
                double luz = enX ? caja.Max.X - caja.Min.X : caja.Max.Y - caja.Min.Y;
                double ancho = enX ? caja.Max.Y - caja.Min.Y : caja.Max.X - caja.Min.X;
                double medio = enX ? (caja.Min.Y + caja.Max.Y) / 2 : (caja.Min.X + caja.Max.X) / 2;
                XYZ a = enX ? new XYZ(caja.Min.X, medio, caja.Max.Z) : new XYZ(medio, caja.Min.Y, caja.Max.Z);
                XYZ b = enX ? new XYZ(caja.Max.X, medio, caja.Max.Z) : new XYZ(medio, caja.Max.Y, caja.Max.Z);
                salida.Add(new Tramo(a, b, ancho, EspesorFt(c, luz)));
            }
            return salida;
        }

        /// <summary>
        /// Conjuntos de barras de un tramo, en pies. Los diámetros en cero omiten su capa. Las patas
        /// y la prolongación del acero longitudinal sólo se ponen en los extremos del tiro.
        /// </summary>
        public static List<Conjunto> Plan(Tramo t, StairRebarConfig c, double dL, double dD, double dS,
            bool esInicio, bool esFin, bool conSuperior)
        {
            var salida = new List<Conjunto>();
            XYZ eje = t.Fin - t.Inicio;
            double largo = eje.GetLength();
            XYZ horizontal = new XYZ(eje.X, eje.Y, 0);
            if (largo <= 1e-6 || horizontal.IsZeroLength()) return salida;
            XYZ u = eje.Normalize();
            XYZ w = XYZ.BasisZ.CrossProduct(horizontal).Normalize();
            XYZ n = u.CrossProduct(w).Normalize();
            double rec = c.Cover / FtMm;
            double h = t.Espesor;
            double pataMax = Math.Max(0, h - 2 * rec);

            // Inferior longitudinal, a lo largo de la pendiente.
            if (dL > 0 && c.EnableLongitudinal)
            {
                double ext = c.LongExtension / FtMm;
                double a = esInicio ? -ext : 0, b = esFin ? largo + ext : largo;
                var (cant, paso, primero) = Reparto(t.Ancho, rec, dL, c.LongSpacing / FtMm);
                if (cant > 0)
                {
                    XYZ origen = t.Inicio - n * (h - rec - dL / 2) + w * primero;
                    salida.Add(new Conjunto
                    {
                        Capa = Capa.Longitudinal, Desde = origen + u * a, Hasta = origen + u * b, Interior = n,
                        PataInicio = esInicio && c.LongHookAtBase ? PataDiametros * dL : 0,
                        PataFin = esFin && c.LongHookAtTop ? PataDiametros * dL : 0,
                        PataMaxima = pataMax, Reparto = w, Cantidad = cant, Espaciado = paso,
                    });
                }
            }

            // Reparto transversal, apoyado sobre el longitudinal.
            if (dD > 0 && c.EnableDistribution)
            {
                var (cant, paso, primero) = Reparto(largo, rec, dD, c.DistSpacing / FtMm);
                double lado = t.Ancho / 2 - rec;
                if (cant > 0 && lado > 0)
                {
                    XYZ origen = t.Inicio - n * (h - rec - (c.EnableLongitudinal ? dL : 0) - dD / 2) + u * (primero + largo / 2);
                    salida.Add(new Conjunto
                    {
                        Capa = Capa.Reparto, Desde = origen - w * lado, Hasta = origen + w * lado, Interior = n,
                        Reparto = u, Cantidad = cant, Espaciado = paso,
                    });
                }
            }

            // Superior: en cada extremo del tiro, o a todo lo largo.
            if (dS > 0 && c.EnableTopBars && conSuperior)
            {
                var (cant, paso, primero) = Reparto(t.Ancho, rec, dS, c.TopSpacing / FtMm);
                if (cant > 0)
                {
                    XYZ origen = t.Inicio - n * (rec + dS / 2) + w * primero;
                    double tramo = c.TopExtension > 0 ? c.TopExtension / FtMm : largo / 4;
                    var trozos = new List<(double, double)>();
                    if (c.TopBarsFullLength || 2 * tramo >= largo) trozos.Add((0, largo));
                    else
                    {
                        if (esInicio) trozos.Add((0, tramo));
                        if (esFin) trozos.Add((largo - tramo, largo));
                    }
                    foreach (var (a, b) in trozos)
                        salida.Add(new Conjunto
                        {
                            Capa = Capa.Superior, Desde = origen + u * a, Hasta = origen + u * b, Interior = -n,
                            Reparto = w, Cantidad = cant, Espaciado = paso,
                        });
                }
            }
            return salida;
        }

        /// <summary>
        /// Barras repartidas sobre un ancho con recubrimiento a cada lado y separación máxima:
        /// cantidad, separación real y posición de la primera medida desde el centro.
        /// </summary>
        public static (int cantidad, double paso, double primero) Reparto(double ancho, double rec, double d, double separacion)
        {
            double util = ancho - 2 * rec - d;
            if (separacion <= 0) return (0, 0, 0);
            List<double> pos = PlanArmadoMuro.Repartir(-util / 2, util / 2, separacion);
            if (pos.Count == 0) return (0, 0, 0);
            return (pos.Count, pos.Count > 1 ? pos[1] - pos[0] : 0, pos[0]);
        }

        private void Crear(Conjunto k, RebarBarType? tipo, Element host, StairRebarConfig c, ResultadoAcero r)
        {
            if (tipo == null || k.Cantidad <= 0) return;
            double d = tipo.BarDiameterFt();
            double traslape = c.LapType == LapMode.Coupler ? 0
                : RebarUtils.TensionLapSpliceFt(d, k.Capa == Capa.Superior, c.FcMpa, c.FyMpa);
            var piezas = c.LapEnabled
                ? PlanArmadoMuro.Piezas(0, k.Largo, c.StockLengthM * 1000 / FtMm, traslape, 0)
                : new List<(double A, double B)> { (0, k.Largo) };
            int empalmes = (piezas.Count - 1) * k.Cantidad;
            if (c.LapType == LapMode.Coupler) r.Acopladores += empalmes;
            else r.Traslapes += empalmes;

            XYZ u = (k.Hasta - k.Desde).Normalize();
            for (int i = 0; i < piezas.Count; i++)
            {
                XYZ a = k.Desde + u * piezas[i].A, b = k.Desde + u * piezas[i].B;
                IList<Curve> curvas = RebarUtils.BuildBarWithHooks(a, b, k.Interior,
                    i == 0 ? k.PataInicio : 0, i == piezas.Count - 1 ? k.PataFin : 0,
                    k.PataMaxima, out _);
                Rebar barra = Rebar.CreateFromCurves(_doc, RebarStyle.Standard, tipo, null, null, host, k.Reparto,
                    curvas, RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                if (k.Cantidad > 1)
                    barra.GetShapeDrivenAccessor().SetLayoutAsFixedNumber(k.Cantidad, k.Espaciado * (k.Cantidad - 1), true, true, true);
                r.Conjuntos++;
                r.Barras += k.Cantidad;
            }
        }
    }
}
