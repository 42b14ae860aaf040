/*
 * The tool the beam canvas's section view works with: select or move bars, add a bar, draw a
 * stirrup, an omega, a closed stirrup or an angle between picked bars, or a cross tie with
 * 135°/135°, 135°/90° or 90°/90° hooks.
 */
namespace RalnoVan.UI.Controls
{
    public enum BeamSectionTool
    {
        Seleccion,
        Mover,
        Barra,
        Estribo,
        Omega,
        Cerrado,
        Angulo,
        Grapa135,
        Grapa13590,
        Grapa90
    }
}
