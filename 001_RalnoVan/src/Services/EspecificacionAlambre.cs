/*
 * Annealed black tie wire by gauge number (BWG): diameter in millimetres and, from it and the
 * density of steel, the weight per metre. An unknown gauge gives the usual #16.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalnoVan.Helpers;

namespace RalnoVan.Services
{
    public sealed class EspecificacionAlambre
    {
        private EspecificacionAlambre(int numero, double diametroMm)
        {
            Numero = numero;
            DiametroMm = diametroMm;
        }

        public int Numero { get; }
        public double DiametroMm { get; }
        public double KgPorMetro => Math.PI * DiametroMm * DiametroMm / 4 * 1e-6 * RebarUtils.SteelDensityKgM3;

        public static IReadOnlyList<EspecificacionAlambre> Todos { get; } = new[]
        {
            new EspecificacionAlambre(8, 4.19),
            new EspecificacionAlambre(14, 2.11),
            new EspecificacionAlambre(16, 1.65),
            new EspecificacionAlambre(18, 1.24),
        };

        public static EspecificacionAlambre Obtener(int numero) =>
            Todos.FirstOrDefault(c => c.Numero == numero) ?? Todos.First(c => c.Numero == 16);
    }
}
