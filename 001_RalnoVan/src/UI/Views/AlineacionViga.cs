/*
 * Where a beam run sits across the columns it spans when the beam is narrower or wider than them:
 * flush with their left face, on their centre line, or flush with their right face.
 */
namespace RalnoVan.UI.Views;

public enum AlineacionViga
{
    Izquierda,
    Centro,
    Derecha
}
