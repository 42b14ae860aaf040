/*
 * Resolves a picked reference on an element of the host model into its planar face, the transform
 * that places that face in model coordinates, and a normal classified into a FaceOrientation.
 * Create is the only way to build an instance. Origen and GetFaceEdgeLoops then apply the stored
 * transform, so they expect the face that Create set.
 */
namespace Finishes
{
    using System;
    using System.Linq;
    using Autodesk.Revit.DB;

    /// <summary>
    /// Cara plana resuelta desde una referencia: elemento, cara, transformada, normal y
    /// orientacion.
    /// </summary>
    public sealed class PlanarFaceInfo
    {
        public Reference Referencia { get; private set; } = null;
        public Element Elemento { get; private set; } = null;
        public PlanarFace Cara { get; private set; } = null;
        public Transform Transformada { get; private set; } = Transform.Identity;
        public XYZ Normal { get; private set; } = XYZ.BasisZ;
        public FaceOrientation Orientacion { get; private set; }

        public XYZ Origen => Transformada.OfPoint(Cara.Origin);

        /// <summary>
        /// Resuelve la cara plana de una referencia del modelo propio. En instancias de familia se
        /// usa la transformada total cuando el punto global, llevado a coordenadas de la
        /// instancia, queda mas cerca de la cara.
        /// </summary>
        public static PlanarFaceInfo Create(Document doc, Reference referencia)
        {
            // A null reference also returns null, because the null-conditional makes the left side
            // null, which differs from InvalidElementId. References into linked models return null
            // too.
            if (referencia?.LinkedElementId != ElementId.InvalidElementId) return null;
            var elemento = doc.GetElement(referencia.ElementId);
            if (elemento == null) return null;
            PlanarFace cara;
            // A failed geometry lookup and a non-planar face both end in null instead of an
            // exception.
            try { cara = elemento.GetGeometryObjectFromReference(referencia) as PlanarFace; }
            catch { return null; }
            if (cara == null) return null;
            var transformada = Transform.Identity;
            if (elemento is FamilyInstance instancia)
            {
                var total = instancia.GetTotalTransform();
                // Without a picked point, a family instance with unmodified geometry is taken to
                // report its face in instance coordinates, so it needs the total transform.
                var deTipo = !instancia.HasModifiedGeometry();
                var punto = referencia.GlobalPoint;
                // With a picked point, the total transform is used only if the back-transformed
                // point lies closer to the face by more than 1e-6. When neither point projects,
                // both distances are MaxValue and identity is kept.
                if (punto != null)
                    deTipo = DistanciaAProyeccion(total.Inverse.OfPoint(punto), cara)
                        + 1e-6 < DistanciaAProyeccion(punto, cara);
                if (deTipo) transformada = total;
            }
            var normal = transformada.OfVector(cara.FaceNormal).Normalize();
            // The 0.9 and 0.1 bounds on Z leave faces between them as Otro.
            var orientacion = normal.Z > 0.9 ? FaceOrientation.Piso
                : normal.Z < -0.9 ? FaceOrientation.Techo
                : Math.Abs(normal.Z) < 0.1 ? FaceOrientation.Muro : FaceOrientation.Otro;
            // En muros la normal se proyecta al plano horizontal.
            if (orientacion == FaceOrientation.Muro) normal = new XYZ(normal.X, normal.Y, 0).Normalize();
            return new PlanarFaceInfo
            {
                Referencia = referencia, Elemento = elemento, Cara = cara,
                Transformada = transformada, Normal = normal, Orientacion = orientacion,
            };
        }

        /// <summary>Loops de contorno de la cara, llevados con la transformada.</summary>
        public System.Collections.Generic.List<CurveLoop> GetFaceEdgeLoops()
            => Cara.GetEdgesAsCurveLoops().Select(Llevar).ToList();

        /// <summary>Distancia del punto a su proyeccion sobre la cara, o el maximo si no proyecta.</summary>
        private static double DistanciaAProyeccion(XYZ punto, PlanarFace cara)
            => cara.Project(punto)?.Distance ?? double.MaxValue;

        /// <summary>
        /// An identity transform returns the face's own loop object, while any other transform
        /// creates a transformed loop.
        /// </summary>
        private CurveLoop Llevar(CurveLoop bucle)
            => Transformada.IsIdentity
                ? bucle : CurveLoop.CreateViaTransform(bucle, Transformada);
    }
}
