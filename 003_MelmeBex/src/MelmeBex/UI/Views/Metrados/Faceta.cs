/*
 * Describes one filter facet over rows of type T: its group name, how a row maps to a key, the
 * active key, and how keys are ordered, labelled and capped for display.
 */
using System;

namespace MelmeBex.UI.Views.Metrados
{
  public sealed class Faceta<T>
  {
    /// <summary>
    /// The group and key selector are fixed here. The display options remain settable afterwards.
    /// </summary>
    public Faceta(string grupo, Func<T, string> clave)
    {
      Grupo = grupo;
      Clave = clave;
    }

    public string Grupo { get; }
    public Func<T, string> Clave { get; }
    /// <summary>Clave seleccionada (filtro activo); null = todas.</summary>
    public string? Activa { get; set; }
    /// <summary>Orden numérico de la clave (ej. diámetro); null = natural.</summary>
    public Func<string, double>? Orden { get; set; }
    /// <summary>Texto mostrado para una clave (ej. «15 mm — 1/2"»); null = la clave.</summary>
    public Func<string, string>? Etiqueta { get; set; }
    /// <summary>Máximo de chips mostrados antes de «Más ▾».</summary>
    public int Maximo { get; set; } = 40;
    /// <summary>Texto del botón cuando el grupo desborda (ej. «Más ▾» / «Salidas ▾»).</summary>
    public string? Titulo { get; set; }
    /// <summary>Clave de datos (ej. «PVC-SAL»), no denominación: sin mezcla natural.</summary>
    public bool Alfabetico { get; set; }
  }
}
