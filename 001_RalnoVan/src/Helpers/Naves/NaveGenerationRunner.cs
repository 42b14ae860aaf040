/*
 * Generates a shed in the model, on Revit's thread: lays it on the picked supports, replaces the
 * pieces of the same shed when asked, then writes the primary steel through NaveWriter — each
 * frame's two columns and its rafters, and the roof purlins running from the first frame to the
 * last at the purlin spacing — in one transaction, and hands the tally to the callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Models;

namespace RalnoVan.Helpers.Naves
{
    public static class NaveGenerationRunner
    {
        /// <summary>Supports closer than this along the shed (0.05 m) are one row.</summary>
        private const double TolFt = 0.16404199475065617;

        public static void Ejecutar(UIApplication app, List<BuildComponentAdapter> soportes, NaveIndustrialConfig config,
            TopographySonda? sonda, Action<NaveGenerationResult> alTerminar)
        {
            NaveGenerationResult res;
            try
            {
                var doc = app.ActiveUIDocument?.Document;
                res = doc == null ? new NaveGenerationResult() : Generar(doc, soportes, config, sonda);
            }
            catch (Exception ex)
            {
                Log.Error("NaveGenerationRunner", ex);
                res = new NaveGenerationResult();
                res.Warnings.Add(ex.Message);
            }
            alTerminar?.Invoke(res);
        }

        public static NaveGenerationResult Generar(Document doc, IList<BuildComponentAdapter> soportes, NaveIndustrialConfig config, TopographySonda? sonda)
        {
            var res = new NaveGenerationResult();
            var al = PorticoGenerator.AlineacionCanonica(soportes, config, TolFt);
            if (al == null)
            {
                res.Warnings.Add(string.Format(Localization.Lang.Get("Naves_NeedMoreSupports"), 2));
                return res;
            }
            var porticos = PorticoGenerator.Porticos(al, config, sonda);
            // The shed is known by its typology and its lowest support id, so regenerating on the same supports replaces it.
            string naveId = config.Tipologia.Key() + "-" + soportes.Min(s => s.Id.IntegerValue);

            using (var t = new Transaction(doc, "Generar nave"))
            {
                t.Start();
                if (config.ReemplazarExistente)
                    res.Reemplazados = NaveWriter.EliminarNave(doc, config.Tipologia, naveId, ds => DentroDeLaHuella(ds, al));

                var w = new NaveWriter(doc, config.Tipologia, new NaveMateriales(doc, config.MaterialAcero), naveId);
                foreach (var (pie1, pie2, cubierta) in porticos)
                {
                    Barra(w, config.PerfilColumna, NavePieza.Columna, pie1, new XYZ(pie1.X, pie1.Y, cubierta[0].Z));
                    Barra(w, config.PerfilColumna, NavePieza.Columna, pie2, new XYZ(pie2.X, pie2.Y, cubierta[cubierta.Count - 1].Z));
                    for (int i = 0; i + 1 < cubierta.Count; i++)
                        Barra(w, config.PerfilCordon, NavePieza.CordonSuperior, cubierta[i], cubierta[i + 1]);
                }
                if (config.GenerarCorreas && porticos.Count > 1)
                {
                    var desplazamiento = porticos[porticos.Count - 1].Pie1 - porticos[0].Pie1;
                    desplazamiento = new XYZ(desplazamiento.X, desplazamiento.Y, 0);
                    foreach (var p in PuntosDeCorrea(porticos[0].Cubierta, config.SeparacionCorreasFt))
                        Barra(w, config.PerfilCorrea, NavePieza.Correa, p, p + desplazamiento);
                }
                t.Commit();

                res.Total = w.Total;
                res.Fallidos = w.Fallidos;
                res.PesoTotalKg = w.PesoTotalKg;
                res.Detalle = w.Resumen();
                res.Warnings.AddRange(w.Advertencias);
            }
            return res;
        }

        /// <summary>
        /// Purlin points along a roof line: both ends of each piece and points in between at no more
        /// than the spacing (measured along the slope), each point once.
        /// </summary>
        public static List<XYZ> PuntosDeCorrea(List<XYZ> cubierta, double separacionFt)
        {
            var puntos = new List<XYZ>();
            for (int i = 0; i + 1 < cubierta.Count; i++)
            {
                var a = cubierta[i]; var b = cubierta[i + 1];
                int n = Math.Max(1, (int)Math.Ceiling(a.DistanceTo(b) / separacionFt - 1e-9));
                for (int k = i == 0 ? 0 : 1; k <= n; k++) puntos.Add(a + (b - a) * ((double)k / n));
            }
            return puntos;
        }

        private static void Barra(NaveWriter w, NavePerfil perfil, NavePieza pieza, XYZ a, XYZ b)
        {
            if (a.DistanceTo(b) < 1e-3) return;
            w.Crear(NaveGeometria.Barra(perfil, a, b, XYZ.BasisZ), pieza, perfil, a.DistanceTo(b));
        }

        /// <summary>A piece with no shed id belongs to this shed when its box centre falls in the shed's plan.</summary>
        private static bool DentroDeLaHuella(DirectShape ds, NaveAlignment al)
        {
            var caja = ds.get_BoundingBox(null);
            if (caja?.Min == null || caja.Max == null) return false;
            var c = (caja.Min + caja.Max) / 2 - al.Origen;
            double a = c.DotProduct(al.EjeLargo), b = c.DotProduct(al.EjeLuz);
            return a >= -TolFt && a <= al.LargoFt + TolFt && b >= -TolFt && b <= al.LuzFt + TolFt;
        }
    }
}
