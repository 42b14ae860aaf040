/*
 * Immutable combo option pairing a discipline with its display name and chip brushes. The
 * abbreviation and whether a chip shows come from the discipline, and the general discipline shows
 * none.
 */
using RalnoVan.Helpers;
using NivelesRejillas = RalnoVan.Helpers.NivelesRejillas;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views;

/// <summary>
/// Una opción de los combos de niveles y rejillas; lleva además el chip de color de su disciplina, con
/// <c>Fondo</c> y <c>Texto</c> calculados una sola vez.
/// </summary>
public sealed class OpcionDisciplina
{
    public OpcionDisciplina(NivelesRejillas.Disciplina disciplina, string nombre,
        System.Windows.Media.Brush? fondo, System.Windows.Media.Brush? texto)
    {
        Disciplina = disciplina;
        Nombre = nombre;
        Fondo = fondo;
        Texto = texto;
    }

    public NivelesRejillas.Disciplina Disciplina { get; }
    public string Nombre { get; }
    public System.Windows.Media.Brush? Fondo { get; }
    public System.Windows.Media.Brush? Texto { get; }

    public string Sigla => Disciplina.Sigla;
    public bool TieneChip => !Disciplina.EsGeneral;

    /// <summary>
    /// WPF shows an item's ToString when no template or display path is set, so such a combo would
    /// show the discipline id.
    /// </summary>
    public override string ToString() => Disciplina.Id;
}
