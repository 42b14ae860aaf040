/*
 * How EncuadreVelteTec.Caja frames a scope: a section looks from the cut plane into the depth
 * (Z from -depth to 0); an elevation box is centred on the plane.
 */
namespace RalnoVan.VelteTec.Services
{
    public enum ModoEncuadre { Alzado, Seccion }
}
