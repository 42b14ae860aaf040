/*
 * Base for view models. Cambiar writes a backing field and raises PropertyChanged only when the
 * value differs, and returns whether it changed.
 */
using System.ComponentModel;

namespace RalnoVan.UI.Views;

/// <summary>
/// Base que implementa <see cref="INotifyPropertyChanged"/> y un helper
/// <see cref="Cambiar{T}"/>. Evita el boilerplate de propiedad + OnPropertyChanged
/// que de otro modo habría que repetir en cada modelo de vista.
/// </summary>
public abstract class Notificable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Avisar(string propiedad)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propiedad));

    protected bool Cambiar<T>(ref T campo, T valor, [System.Runtime.CompilerServices.CallerMemberName] string propiedad = "")
    {
        // Uses object.Equals, so two nulls count as equal and raise nothing.
        if (Equals(campo, valor)) return false;
        campo = valor;
        Avisar(propiedad);
        return true;
    }
}
