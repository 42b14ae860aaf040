/*
 * Groups the elements of one category by the value of one parameter: each distinct value is a
 * group, or, for numeric values with Rangos on, Partes equal ranges between the lowest and the
 * highest value. Elements without a value go to one SinValor group at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Localization;

namespace RalnoVan;

/// <summary>Agrupa los valores de un parámetro en grupos de color.</summary>
public static class Heuristico
{
    /// <summary>Un grupo de elementos con el mismo valor (o rango) y su color.</summary>
    public sealed class GrupoColor
    {
        public string Texto { get; set; } = string.Empty;
        public IComparable Orden { get; set; } = string.Empty;
        public List<ElementId> Ids { get; } = new List<ElementId>();
        public bool SinValor { get; set; }
        public (byte, byte, byte) Color { get; set; }
        /// <summary>Límites del rango; null si el grupo es un valor exacto.</summary>
        public double? Desde { get; set; }
        public double? Hasta { get; set; }
    }

    /// <summary>Resultado de agrupar: los grupos y si los valores eran numéricos.</summary>
    public sealed class Escaneo
    {
        public bool Numerico { get; set; }
        public List<GrupoColor> Grupos { get; set; } = new List<GrupoColor>();
    }

    public static class Formato
    {
        public static string Numero(int n) => n.ToString("N0", CultureInfo.CurrentCulture);
        public static string Decimal(double v) => Math.Round(v, 3).ToString("0.###", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Valor: double para numéricos, string para texto, null o vacío sin valor.
    /// </summary>
    public static Escaneo Agrupar(IEnumerable<(ElementId Id, object? Valor)> valores, bool rangos, int partes)
    {
        var lista = valores.ToList();
        var conValor = lista.Where(v => v.Valor is double || v.Valor is string s && s.Length > 0).ToList();
        bool numerico = conValor.Count > 0 && conValor.All(v => v.Valor is double);
        var grupos = new List<GrupoColor>();

        if (numerico && rangos && partes > 0)
        {
            double min = conValor.Min(v => (double)v.Valor!);
            double max = conValor.Max(v => (double)v.Valor!);
            double paso = (max - min) / partes;
            var porIndice = new SortedDictionary<int, GrupoColor>();
            foreach (var (id, valor) in conValor)
            {
                double v = (double)valor!;
                int i = paso <= 0 ? 0 : Math.Min(partes - 1, (int)((v - min) / paso));
                if (!porIndice.TryGetValue(i, out var g))
                {
                    double desde = min + i * paso, hasta = paso <= 0 ? max : min + (i + 1) * paso;
                    g = new GrupoColor
                    {
                        Texto = Formato.Decimal(desde) + " – " + Formato.Decimal(hasta),
                        Orden = desde,
                        Desde = desde,
                        Hasta = hasta
                    };
                    porIndice[i] = g;
                }
                g.Ids.Add(id);
            }
            grupos.AddRange(porIndice.Values);
        }
        else
        {
            foreach (var porValor in conValor.GroupBy(v => numerico ? Formato.Decimal((double)v.Valor!) : (string)v.Valor!))
            {
                var g = new GrupoColor
                {
                    Texto = porValor.Key,
                    Orden = numerico ? (IComparable)(double)porValor.First().Valor! : porValor.Key
                };
                g.Ids.AddRange(porValor.Select(v => v.Id));
                grupos.Add(g);
            }
            grupos.Sort((a, b) => a.Orden.CompareTo(b.Orden));
        }

        var sinValor = lista.Except(conValor).Select(v => v.Id).ToList();
        if (sinValor.Count > 0)
        {
            var g = new GrupoColor { Texto = Lang.Get("Colz_SinValor"), Orden = string.Empty, SinValor = true };
            g.Ids.AddRange(sinValor);
            grupos.Add(g);
        }
        return new Escaneo { Numerico = numerico, Grupos = grupos };
    }
}
