namespace RalnoVan;

/// <summary>Tipo de elemento de concreto, para las reglas de recubrimiento y armado.</summary>
public enum TipoElemento
{
    Viga,
    Columna,
    Placa,
    Muro,
    Losa,
    Escalera,
    Zapata
}
