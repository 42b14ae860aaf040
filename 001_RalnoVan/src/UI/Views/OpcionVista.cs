/*
 * One view-type check box of the level table. It is available only when it has a view type, and
 * its selection raises change notifications for binding.
 */
using RalnoVan.Helpers;
using NivelesRejillas = RalnoVan.Helpers.NivelesRejillas;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views;

/// <summary>
/// Una casilla de la tabla de niveles: el tipo de vista y si crear la de su grupo.
/// </summary>
public sealed class OpcionVista : Notificable
{
    public System.Nullable<NivelesRejillas.VistaNivel> Tipo { get; set; }
    public string Nombre { get; set; } = "";
    public string Corto { get; set; } = "";
    public string Ayuda { get; set; } = "";
    private bool _seleccionada;

    public bool Disponible => Tipo != null;
    public bool Seleccionada
    {
        get => _seleccionada;
        set => Cambiar(ref _seleccionada, value, nameof(Seleccionada));
    }
}
