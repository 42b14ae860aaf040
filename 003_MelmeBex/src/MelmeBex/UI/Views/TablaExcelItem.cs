/*
 * Holds one exportable table's Revit id, name and column description, plus a Marcada check state
 * that raises PropertyChanged only when it actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace MelmeBex.UI.Views;

/// <summary>Fila de la lista de tablas exportables a Excel.</summary>
public sealed class TablaExcelItem : INotifyPropertyChanged
{
    private bool _marcada;

    /// <summary>Id Revit de la tabla.</summary>
    public long Id { get; set; }

    /// <summary>Nombre de la tabla.</summary>
    public string Nombre { get; set; } = string.Empty;

    /// <summary>Descripción de sus columnas, para reconocerla.</summary>
    public string Detalle { get; set; } = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Marcada para exportar.</summary>
    public bool Marcada
    {
        get => _marcada;
        set
        {
            // Setting the same value returns early, so re-checking an already checked row raises
            // no event.
            if (_marcada == value) return;
            _marcada = value;
            Aviso();
        }
    }

    /// <summary>
    /// CallerMemberName supplies "Marcada" when called from its setter.
    /// </summary>
    private void Aviso([CallerMemberName] string? propiedad = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propiedad));
    }
}
