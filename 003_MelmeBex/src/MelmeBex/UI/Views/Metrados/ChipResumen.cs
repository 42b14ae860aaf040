/*
 * Holds the display data for one summary chip on the takeoff dashboard, including its group
 * placement and accent.
 */
using System.Windows.Media;
using System.Runtime.CompilerServices;

namespace MelmeBex.UI.Views.Metrados
{
  public sealed class ChipResumen : System.ComponentModel.INotifyPropertyChanged
  {
    public string Grupo { get; set; } = "";
    public string Clave { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Valor { get; set; } = "";
    public string Detalle { get; set; } = "";
    /// <summary>Información puntual del dato (de dónde sale, qué es).</summary>
    public string? Tooltip { get; set; }
    public string AcentoClave { get; set; } = "AccentBlue";
    public bool EsTotal { get; set; }
    /// <summary>Primer chip de su grupo: el panel lo abre con el título de grupo.</summary>
    public bool InicioGrupo { get; set; }
    public string? GrupoTitulo { get; set; }
    /// <summary>Color propio del grupo; null = el acento corriente del panel.</summary>
    public Brush? Acento { get; set; }

    private bool _activo;
    /// <summary>
    /// Only Activo raises PropertyChanged, and only when its value actually changes. Changes to the
    /// other properties after binding are not announced to the view.
    /// </summary>
    public bool Activo { get => _activo; set { if (_activo == value) return; _activo = value; Avisar(); } }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills nombre with the calling property's name, which here is Activo.
    /// </summary>
    private void Avisar([CallerMemberName] string nombre = null) =>
      PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nombre));
  }
}
