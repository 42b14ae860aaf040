/*
 * The kind of piece the automatic rebar job reads; it sets the cover and the rules of inference.
 */
namespace RalnoVan.Models
{
    public enum TipoDePieza
    {
        Columna,
        Viga,
        Zapata,
        Pilote,
        Losa,
        Muro,
        Placa,
        Escalera
    }
}
