/*
 * Turns a list of cut pieces into a purchase list for each commercial section. Each piece is
 * matched to the catalogue, pieces are grouped by section name, each group is planned into bars,
 * and the lines are summed into totals. Pieces with no matching section are only counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Encofra.Diseno
{
    public sealed class PiezaParaDespiece
    {
        public string Tipo { get; set; } = "";

        public double EspesorIn { get; set; }

        public double AlturaIn { get; set; }

        public double LongitudM { get; set; }
    }

    public sealed class LineaDespiece
    {
        public string Perfil { get; set; } = "";

        public int PiezasCortadas { get; set; }

        public int BarrasCompradas { get; set; }

        public double LargoCompradoM { get; set; }

        public double MermaM { get; set; }

        public double Aprovechamiento { get; set; }

        public double Costo { get; set; }
    }

    public sealed class ReporteDespiece
    {
        public IReadOnlyList<LineaDespiece> Lineas { get; set; } = Array.Empty<LineaDespiece>();

        public double CostoTotal { get; set; }

        public int TotalBarras { get; set; }

        public double MermaTotalM { get; set; }

        public int PiezasSinPerfil { get; set; }

        public int PiezasLargas { get; set; }
    }

    public static class DespieceEncofrado
    {
        public static ReporteDespiece Generar(
            IEnumerable<PiezaParaDespiece> piezas,
            CatalogoEncofrado catalogo,
            double holguraCorteM = 0.003)
        {
            if (catalogo == null) throw new ArgumentNullException(nameof(catalogo));

            // Null input acts as empty. Null pieces and pieces with zero or negative length are
            // dropped before matching.
            var lista = (piezas ?? Enumerable.Empty<PiezaParaDespiece>())
                .Where(p => p != null && p.LongitudM > 0.0)
                .ToList();

            int sinPerfil = 0;
            // Keyed by profile name, so two catalogue entries with the same name share one group,
            // and the first one met supplies the profile.
            var grupos = new Dictionary<string, (PerfilComercial Perfil, List<double> Longitudes)>();
            foreach (var p in lista)
            {
                var perfil = catalogo.PerfilParaSeccion(p.EspesorIn, p.AlturaIn);
                if (perfil == null) { sinPerfil++; continue; }
                if (!grupos.TryGetValue(perfil.Nombre, out var g))
                {
                    g = (perfil, new List<double>());
                    grupos[perfil.Nombre] = g;
                }
                g.Longitudes.Add(p.LongitudM);
            }

            var lineas = new List<LineaDespiece>();
            int totalLargas = 0;
            // Ordinal ordering by name gives the same line order on every run, whatever the input
            // order.
            foreach (var kv in grupos.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                var perfil = kv.Value.Perfil;
                var longitudes = kv.Value.Longitudes;
                var plan = OptimizadorCorte.Planificar(longitudes, perfil, holguraCorteM);
                // Pieces the plan leaves unplaced add to PiezasLargas and are left out of
                // PiezasCortadas. For example, 10 lengths with 2 unplaced give 8 cut.
                totalLargas += plan.NoAsignadas.Count;
                lineas.Add(new LineaDespiece
                {
                    Perfil = perfil.Nombre,
                    PiezasCortadas = longitudes.Count - plan.NoAsignadas.Count,
                    BarrasCompradas = plan.BarrasCompradas,
                    LargoCompradoM = plan.LargoCompradoM,
                    MermaM = plan.MermaM,
                    Aprovechamiento = plan.Aprovechamiento,
                    Costo = plan.Costo,
                });
            }

            // The totals are plain sums over the lines. With no matched pieces every total is zero
            // and Lineas is empty.
            var reporte = new ReporteDespiece
            {
                Lineas = lineas,
                CostoTotal = lineas.Sum(l => l.Costo),
                TotalBarras = lineas.Sum(l => l.BarrasCompradas),
                MermaTotalM = lineas.Sum(l => l.MermaM),
                PiezasSinPerfil = sinPerfil,
                PiezasLargas = totalLargas,
            };
            return reporte;
        }
    }
}
