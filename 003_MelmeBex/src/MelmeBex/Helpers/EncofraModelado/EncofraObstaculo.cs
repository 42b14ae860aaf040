/*
 * Holds one obstacle for formwork modelling: its solid, bounding box, optional host id, key,
 * whether it is itself formwork, and a sequence number. All of these are fixed at construction.
 */
using Autodesk.Revit.DB;

namespace MelmeBex.Helpers.EncofraModelado
{
    public sealed class EncofraObstaculo
    {
        public Solid Solido { get; }
        public BoundingBoxXYZ Caja { get; }
        public ElementId? IdAnfitrion { get; }
        public string Clave { get; }
        public bool EsEncofrado { get; }
        public int Secuencia { get; }

        /// <summary>
        /// Unless given, esEncofrado is false and secuencia is 9.
        /// </summary>
        public EncofraObstaculo(Solid solido, BoundingBoxXYZ caja, ElementId? idAnfitrion, string clave,
            bool esEncofrado = false, int secuencia = 9)
        {
            Solido = solido;
            Caja = caja;
            IdAnfitrion = idAnfitrion;
            Clave = clave;
            EsEncofrado = esEncofrado;
            Secuencia = secuencia;
        }
    }
}
