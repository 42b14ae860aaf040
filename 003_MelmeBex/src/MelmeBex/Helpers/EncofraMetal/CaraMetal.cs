/*
 * Holds one face as a 2D region in its own frame. The raw region never changes. Region and
 * Contacto both start from Copia() of it and can be replaced later. Orientation, area and key are
 * computed on read from the frame, the current region and the host.
 */
using Autodesk.Revit.DB;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Helpers.EncofraModelado;
using MelmeBex.Models.EncofraMetal;
using MelmeBex.Models.EncofraModelado;
using System;

namespace MelmeBex.Helpers.EncofraMetal
{
    /// <summary>
    /// Una cara leída del modelo, convertida a 2D con el marco de la cara. Guarda la región bruta
    /// y dos copias de trabajo: la región y la de contacto.
    /// </summary>
    public sealed class CaraMetal
    {
        public EncofraCara Cara { get; }
        public LinkedElementContext Host { get; }
        public Marco Marco { get; }
        public Region2D Region { get; set; }
        public Region2D Bruta { get; }
        public Region2D Contacto { get; set; }
        public int Indice { get; }

        public CaraMetal(EncofraCara cara, LinkedElementContext host, Marco marco, Region2D bruta, int indice)
        {
            Cara = cara; Host = host; Marco = marco; Bruta = bruta;
            Region = bruta.Copia(); Contacto = bruta.Copia(); Indice = indice;
        }

        public EncofraTipoCara Tipo => Cara.Tipo;
        public XYZ Normal => Marco.N;
        /// <summary>
        /// A face counts as vertical when the Z component of its frame normal is under 0.1 in
        /// magnitude.
        /// </summary>
        public bool Vertical => Math.Abs(Marco.N.Z) < 0.1;
        /// <summary>Área de la región actual en valor absoluto; cero si está vacía.</summary>
        public double AreaM2 => Region.Vacia ? 0.0 : Math.Abs(Region.Area);
        /// <summary>
        /// The key joins the host key and the index with '#', so faces of one host differ only by
        /// index.
        /// </summary>
        public string Clave => Host.ClaveAnfitrion + "#" + Indice;

        /// <summary>
        /// The U of a vertical face at the plan point (x, y), in metres, when the point lies in the
        /// face's plane (within 2 cm) and inside its U range; null otherwise.
        /// </summary>
        public double? PuntoInterior(double x, double y)
        {
            if (!Vertical || Region.Vacia) return null;
            var (u, _, w) = Marco.Local(new XYZ(x, y, Marco.Origen.Z));
            if (Math.Abs(w) > 0.02 || u < Region.UMin - 0.006 || u > Region.UMax + 0.006) return null;
            return u;
        }
    }
}
