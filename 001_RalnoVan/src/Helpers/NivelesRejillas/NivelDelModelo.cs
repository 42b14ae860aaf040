/*
 * Immutable record of a level already in the model: its element id, its name (a null name is
 * stored as empty) and its elevation.
 */
namespace RalnoVan.Helpers.NivelesRejillas
{
    /// <summary>Nivel existente en el modelo: id, nombre y cota.</summary>
    public sealed class NivelDelModelo
    {
        public NivelDelModelo(long id, string nombre, double cota)
        {
            Id = id;
            Nombre = nombre ?? "";
            Cota = cota;
        }

        public long Id { get; }
        public string Nombre { get; }
        public double Cota { get; }
    }
}
