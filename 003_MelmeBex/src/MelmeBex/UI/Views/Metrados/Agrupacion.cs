/*
 * Sorts takeoff rows into groups keyed by item and type, gives each row a caption for its group,
 * and shows the rows grouped in a DataGrid. Ordenar builds the ordered list and fills a weak
 * per-row caption table. Etiqueta reads that table, and the private converter passes each row's
 * caption to the collection view that Mostrar builds. Captions therefore always reflect the latest
 * Ordenar call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Data;
using MelmeBex.Models.Metrados;

namespace MelmeBex.UI.Views.Metrados
{
  public sealed class Agrupacion<T> where T : class
  {
    /// <summary>
    /// Keyed by row reference and held weakly, so captions do not keep rows alive.
    /// </summary>
    private readonly ConditionalWeakTable<T, string> _etiquetas = new();

    public Func<T, string> Partida { get; set; } = _ => "";
    public Func<T, string> Tipo { get; set; } = _ => "";
    public Func<List<T>, string> Resumen { get; set; } = l => l.Count.ToString();
    public Func<T, string> Detalle { get; set; }
    public Comparison<T> Orden { get; set; }

    public List<T> Ordenar(IEnumerable<T> items)
    {
      var lista = new List<T>();
      // Null item or type values count as empty strings, so they group with empty ones.
      var grupos = items
        .GroupBy(i => (Partida(i) ?? "", Tipo(i) ?? ""))
        .OrderBy(g => g.Key.Item1.Length == 0 ? 1 : 0)      // partidas primero
        .ThenBy(g => g.Key.Item1, ComparadorNatural.Instancia)
        .ThenBy(g => g.Key.Item2, ComparadorNatural.Instancia);

      foreach (var g in grupos)
      {
        var filas = g.ToList();
        if (Orden != null) filas.Sort(Orden);

        var detalles = Detalle == null
          ? new List<string>()
          : filas.Select(Detalle).Where(d => !string.IsNullOrWhiteSpace(d))
                 .Select(d => d).Distinct().ToList();

        string etiqueta = string.Join(" · ",
          new[] { g.Key.Item1, g.Key.Item2 }.Where(t => t.Length > 0));
        if (etiqueta.Length == 0) etiqueta = "—";
        // A detail joins the caption only when the group has exactly one distinct non-blank
        // detail. For example, item Desagüe, type PVC, the single detail 4" and three rows with
        // the default summary give "Desagüe · PVC · 4"   —   3".
        if (detalles.Count == 1) etiqueta += " · " + detalles[0];
        etiqueta += "   —   " + Resumen(filas);

        foreach (var fila in filas)
        {
          // Remove runs first because Add throws when the row still has a caption from an earlier
          // call.
          _etiquetas.Remove(fila);
          _etiquetas.Add(fila, etiqueta);
          lista.Add(fila);
        }
      }
      return lista;
    }

    public string Etiqueta(T item) => _etiquetas.TryGetValue(item, out var e) ? e : "";

    public List<T> Mostrar(DataGrid grid, IEnumerable<T> items)
    {
      var lista = Ordenar(items);
      var vista = new ListCollectionView(lista);
      // A null property path passes the whole row to the converter, so rows group by their
      // caption.
      vista.GroupDescriptions.Add(new PropertyGroupDescription(null, new Convertidor(this)));
      if (grid.GroupStyle.Count == 0
        && grid.TryFindResource("MetGrupo") is GroupStyle estilo)
        grid.GroupStyle.Add(estilo);
      grid.ItemsSource = vista;
      return lista;
    }

    private sealed class Convertidor : IValueConverter
    {
      private readonly Agrupacion<T> _agrupacion;
      public Convertidor(Agrupacion<T> a) => _agrupacion = a;
      public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is T t1 ? _agrupacion.Etiqueta(t1) : "";
      public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c)
        => System.Windows.Data.Binding.DoNothing;
    }
  }
}
