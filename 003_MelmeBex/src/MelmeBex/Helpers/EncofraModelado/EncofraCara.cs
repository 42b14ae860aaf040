/*
 * Holds one formwork face of a host element with what is needed to place it in the project. The
 * face and the host solid stay in host coordinates, while the normal and the centre are stored
 * already in the project frame. The centre is computed once, in the constructor, through AMundo.
 * EncofraCaras sets Pasa, HayFondo and HayTapa after the face is built.
 */
using Autodesk.Revit.DB;
using Diagnostics2;
using MelmeBex.Models.EncofraModelado;

namespace MelmeBex.Helpers.EncofraModelado
{
    /// <summary>
    /// Cara de un elemento anfitrión: el sólido del anfitrión en sus propias
    /// coordenadas y, por separado, el transform que lo lleva al marco del
    /// proyecto (las normales y el centro viven en ese marco).
    /// </summary>
    public sealed class EncofraCara
    {
        public Face Cara { get; }
        /// <summary>Sólido de la cara en coordenadas del ANFITRIÓN.</summary>
        public Solid? SolidoAnfitrion { get; }
        public Element Anfitrion { get; }
        /// <summary>Del marco del anfitrión al del proyecto; nulo si es el mismo.</summary>
        public Transform? AMundo { get; }
        /// <summary>El vínculo que la contiene; nulo en el proyecto actual.</summary>
        public ElementId? VinculoId { get; }
        public string NombreVinculo { get; }

        public EncofraCategoria Categoria { get; }
        public EncofraTipoCara Tipo { get; }
        /// <summary>Normal de la cara en el MARCO DEL PROYECTO.</summary>
        public XYZ NormalMundo { get; }
        public double AreaPies2 { get; }
        /// <summary>Centro de la cara, en el marco del proyecto.</summary>
        public XYZ CentroMundo { get; }

        /// <summary>
        /// Starts true and is overwritten by EncofraCaras. Only a lateral face with a larger
        /// neighbour, or an equal one that leans more toward X, ends up false.
        /// </summary>
        public bool Pasa { get; internal set; } = true;
        /// <summary>
        /// Set with HayTapa, either from a whole face list or, for a single face, from every face
        /// of its host.
        /// </summary>
        public bool HayFondo { get; internal set; }
        public bool HayTapa { get; internal set; }

        public EncofraCara(
            Face cara,
            Solid? solidoAnfitrion,
            Element anfitrion,
            Transform? aMundo,
            ElementId? vinculoId,
            string nombreVinculo,
            EncofraCategoria categoria,
            EncofraTipoCara tipo,
            XYZ normalMundo,
            double areaPies2)
        {
            Cara = cara;
            SolidoAnfitrion = solidoAnfitrion;
            Anfitrion = anfitrion;
            AMundo = aMundo;
            VinculoId = vinculoId;
            NombreVinculo = nombreVinculo;
            Categoria = categoria;
            Tipo = tipo;
            NormalMundo = normalMundo;
            AreaPies2 = areaPies2;
            // Computed last, from the face and the transform. Every face whose centre cannot be
            // evaluated gets the origin.
            CentroMundo = CalcularCentro(cara, aMundo);
        }

        private static XYZ CalcularCentro(Face cara, Transform? aMundo)
        {
            try
            {
                // Evaluates the face at its UV centre in host coordinates, then maps that point
                // through aMundo when the host is in a link.
                XYZ pt = cara.Evaluate(EncofraCaraSolido.CentroUV(cara));
                return aMundo != null ? aMundo.OfPoint(pt) : pt;
            }
            catch (System.Exception ex)
            {
                // Sólido degenerado: el centro no se puede evaluar. Origen: valor inofensivo, sin afectar al resto de caras.
                ErrorLogger.LogException("EncofraModelado", "EncofraCara.CalcularCentro", ex);
                return XYZ.Zero;
            }
        }

        /// <summary>El punto llevado al marco del proyecto.</summary>
        public XYZ AMundoPunto(XYZ p) => AMundo?.OfPoint(p) ?? p;
    }
}
