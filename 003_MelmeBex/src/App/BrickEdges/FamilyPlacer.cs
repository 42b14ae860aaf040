/*
 * Places instances of one family symbol at given points and orientations in a document. The
 * factories create a temporary instance at the origin and read its transform, bounding box and
 * origin height. They delete it and keep the symbol's centre in instance-local coordinates plus
 * its height offset. PlaceInstance stands the family upright when the face normal points up.
 * Otherwise, for families that can tilt, it hosts the family on a reference plane built on the
 * face. Those planes are cached per normal in the shared dictionary and stay in the document until
 * ClearReferencePlanes deletes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Diagnostics2;

namespace App.BrickEdges
{
    public sealed class FamilyPlacer
    {
        private readonly Document _doc;
        private readonly FamilySymbol _simbolo;
        private readonly Level _nivel;
        /// <summary>
        /// Bounding-box centre in the instance's local frame, subtracted along the target axes so
        /// that this centre, not the family origin, lands on the requested point.
        /// </summary>
        private readonly XYZ _centro;
        /// <summary>
        /// Height of the temporary instance's origin when it was placed at zero, subtracted from
        /// upright placements.
        /// </summary>
        private readonly double _desfaseNivel;
        /// <summary>
        /// Reference planes keyed by rounded normal, reused across placements until cleared.
        /// </summary>
        private readonly Dictionary<string, ReferencePlane> _planos = new Dictionary<string, ReferencePlane>();
        private View _vista;

        public XYZ Medidas { get; }
        public bool PuedeInclinar { get; }

        private FamilyPlacer(Document doc, FamilySymbol simbolo, Level nivel, XYZ centro, XYZ bbox, double desfaseNivel)
        {
            _doc = doc;
            _simbolo = simbolo;
            _nivel = nivel;
            _centro = centro;
            Medidas = bbox;
            _desfaseNivel = desfaseNivel;
            PuedeInclinar = CanFamilyTilt(simbolo.Family);
        }

        /// <summary>
        /// True only when always-vertical reads 0 and work-plane-based reads 1, since only a
        /// work-plane-based family can be hosted on a reference plane; a null family or a missing
        /// parameter gives false.
        /// </summary>
        public static bool CanFamilyTilt(Family family)
        {
            return family?.get_Parameter(BuiltInParameter.FAMILY_ALWAYS_VERTICAL)?.AsInteger() == 0
                && family.get_Parameter(BuiltInParameter.FAMILY_WORK_PLANE_BASED)?.AsInteger() == 1;
        }

        public static FamilyPlacer CreateOnLevel(Document doc, FamilySymbol simbolo, Level nivel)
        {

            // Activate the family symbol if it's not already active, required before creating instances.
            if (!simbolo.IsActive)
            {
                simbolo.Activate();
                doc.Regenerate();
            }

            // Create a temporary instance at origin to measure the family geometry.
            var tmp = nivel != null
                ? doc.Create.NewFamilyInstance(XYZ.Zero, simbolo, nivel, StructuralType.NonStructural)
                : doc.Create.NewFamilyInstance(XYZ.Zero, simbolo, StructuralType.NonStructural);
            doc.Regenerate();

            var xf = tmp.GetTransform();

            // Read before the delete, because the element is gone afterwards.
            var bb = tmp.get_BoundingBox(null);
            doc.Delete(tmp.Id);

            // Without a bounding box no size can be measured, so no placer is returned.
            if (bb == null) return null;

            var invXf = xf.Inverse;
            // The world-space box centre is mapped back through the inverse transform; e.g. a box
            // spanning X 0..2 under an identity transform gives local centre X = 1.
            var centro = invXf.OfPoint((bb.Min + bb.Max) * 0.5);
            var medidas = new XYZ(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y, bb.Max.Z - bb.Min.Z);
            return new FamilyPlacer(doc, simbolo, nivel, centro, medidas, xf.Origin.Z);
        }

        /// <summary>
        /// Trusts the caller's centre and size and measures only the origin height.
        /// </summary>
        public static FamilyPlacer CreateAt(Document doc, FamilySymbol simbolo, Level nivel, XYZ centro, XYZ bbox)
        {
            if (!simbolo.IsActive)
            {
                simbolo.Activate();
                doc.Regenerate();
            }

            var tmp = nivel != null
                ? doc.Create.NewFamilyInstance(XYZ.Zero, simbolo, nivel, StructuralType.NonStructural)
                : doc.Create.NewFamilyInstance(XYZ.Zero, simbolo, StructuralType.NonStructural);
            if (tmp == null) return null;

            doc.Regenerate();
            var originZ = tmp.GetTransform().Origin.Z;
            doc.Delete(tmp.Id);

            return new FamilyPlacer(doc, simbolo, nivel, centro, bbox, originZ);
        }

        public FamilyInstance PlaceInstance(XYZ punto, XYZ eje, XYZ normal)
        {
            // --- 1. Orthonormalize the input directions ---
            normal = normal.Normalize();
            // Removes the component of eje along the normal so the axis lies in the face.
            eje = (eje - normal * eje.DotProduct(normal)).Normalize();

            // --------------------------------------------------
            //  Rama A — Normal ≈ +Z: colocar de pie con
            //           NewFamilyInstance (no hay ReferencePlane que hostear y las familias de pared no pueden quedar
            //           acostadas sobre una cara vertical).
            // --------------------------------------------------
            if (normal.Z > 0.9999)
            {
                // Completes a right-handed frame; e.g. centre (1, 0.5, 0) with eje = X and punto
                // (10, 10, 0) gives location (9, 9.5, 0) before the level offset.
                var yEje = normal.CrossProduct(eje);
                var desfase = punto - (eje * _centro.X + yEje * _centro.Y + normal * _centro.Z);
                var loc = new XYZ(desfase.X, desfase.Y, desfase.Z - _desfaseNivel);
                var fiAlzada = _nivel != null
                    ? _doc.Create.NewFamilyInstance(loc, _simbolo, _nivel, StructuralType.NonStructural)
                    : _doc.Create.NewFamilyInstance(loc, _simbolo, StructuralType.NonStructural);
                // The instance is created unrotated and then turned about a vertical line through
                // loc; near-zero angles skip the rotation.
                var ang = Math.Atan2(eje.Y, eje.X);
                if (fiAlzada != null && Math.Abs(ang) > 1e-9)
                    ElementTransformUtils.RotateElement(_doc, fiAlzada.Id, Line.CreateBound(loc, loc + XYZ.BasisZ), ang);
                return fiAlzada;
            }
            // Solo cae aquí la familia genérica A Cara que revit si puede inclinar
            // ---- Paso 2: Avion de referencia en la cara, con el eje horizontal como su 
            // direccion "right". ----
            if (!PuedeInclinar)
                return null;

            // A cached plane keeps the bubble end of the point that first created it, so punto may
            // lie off that plane.
            var plano = GetPlanoRef(normal, punto);
            var normalNormal = plano.Normal.Normalize();
            var normalXEnPlano = (eje - normalNormal * eje.DotProduct(normalNormal)).Normalize();
            var normalYEnPlano = normalNormal.CrossProduct(normalXEnPlano);
            var desfaseCara = punto - (normalXEnPlano * _centro.X + normalYEnPlano * _centro.Y + normalNormal * _centro.Z);
            // Signed distance of the wanted origin from the plane along its normal; the location
            // is projected onto the plane and this distance goes into the host offset instead.
            var normalOffset = (desfaseCara - plano.BubbleEnd).DotProduct(normalNormal);

            var fi = _doc.Create.NewFamilyInstance(plano.GetReference(), desfaseCara - normalNormal * normalOffset, normalXEnPlano, _simbolo);
            if (fi == null)
                return null;
            if (Math.Abs(normalOffset) > 1e-9)
                fi.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM)?.Set(normalOffset);
            // A failure to set the level is logged and the instance is still returned.
            if (_nivel != null)
                try { fi.get_Parameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM)?.Set(_nivel.Id); } catch (Exception ex) { ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString595(), ex); }
            return fi;
        }

        /// <summary>
        /// Adds the centre offsets that PlaceInstance subtracts, so when alto equals normal × ancho
        /// the family origin itself ends at puntoCentro.
        /// </summary>
        public FamilyInstance PlaceInstanceOffset(XYZ puntoCentro, XYZ ancho, XYZ alto, XYZ normal)
            => PlaceInstance(puntoCentro + ancho * _centro.X + alto * _centro.Y + normal * _centro.Z, ancho, normal);

        public void ClearReferencePlanes()
        {
            if (_planos.Count == 0) return;
            try
            {
                // Only planes still valid are deleted; failures are logged.
                _doc.Delete(_planos.Values.Where(rp => rp.IsValidObject).Select(rp => rp.Id).ToList());
            }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString596(), ex); }
            // Cleared even after a failure, so later placements build new planes.
            _planos.Clear();
        }

        private ReferencePlane GetPlanoRef(XYZ normal, XYZ bubbleEnd)
        {
            // Normals equal to six decimals share one plane.
            var key = string.Format(StringTable.GetString597(), Math.Round(normal.X, 6), Math.Round(normal.Y, 6), Math.Round(normal.Z, 6));
            if (_planos.TryGetValue(key, out var rp) && rp.IsValidObject)
                return rp;

            // Crosses with Z unless the normal is nearly vertical, then with X, avoiding a zero
            // cross product; ortho and left both lie in the face plane.
            var ortho = (Math.Abs(normal.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX).CrossProduct(normal).Normalize();
            var left = normal.CrossProduct(ortho);
            rp = _doc.Create.NewReferencePlane2(bubbleEnd, bubbleEnd + ortho, bubbleEnd + left, GetPlanoRefVista());
            _planos[key] = rp;
            return rp;
        }

        private View GetPlanoRefVista()
        {
            // Prefers the first non-template 3D view, then a plan view, then the active view, and
            // keeps it for later planes.
            if (_vista != null) return _vista;
            _vista = (View)new FilteredElementCollector(_doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => !v.IsTemplate)
                ?? new FilteredElementCollector(_doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().FirstOrDefault(v => !v.IsTemplate)
                ?? _doc.ActiveView;
            return _vista;
        }
    }
}
