/*
 * Builds closed cross-section outlines for skirting boards and moldings as chains of straight and
 * arc segments, and lets the user pick suitable faces and count them by orientation. Inside
 * MoldingProfiles, a private ProfileBuilder keeps a pen position. Each LineTo or ArcTo adds one
 * segment from that point and moves the pen, and Close draws back to the start so every outline
 * ends where it began. Skirting outlines are sized from a height and a thickness, while molding
 * outlines are drawn in a unit square and then scaled. WallSelection pairs a face picker, whose
 * filter admits only target elements and non-sloped faces, with a counter that sorts picked
 * references by the orientation PlanarFaceInfo reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Finishes
{
    // =====================================================================
    //  NÚCLEO GEOMÉTRICO
    // =====================================================================

    /// <summary>
    /// Perfiles como lista de tramos (recta o arco), con el origen en la esquina
    /// inferior (0,0) de la faja. Unidades internas del modelo (pies).
    /// </summary>
    internal static class MoldingProfiles
    {
        /// <summary>
        /// Scale factor for the fixed sizes below, which are written as multiples of Mm; the
        /// comments beside them give those multiples in millimetres.
        /// </summary>
        private const double Mm = 0.0032808398950131233;

        /// <summary>
        /// Coordinates passed in are absolute, not offsets. Each method returns the same builder so
        /// calls can be chained, and segments are stored in drawing order.
        /// </summary>
        private class ProfileBuilder
        {
            private readonly double _x0, _y0;
            private double _x, _y;
            private readonly List<ArcSegment> _tramos = new List<ArcSegment>();

            public ProfileBuilder(double x, double y) { _x = _x0 = x; _y = _y0 = y; }

            public ProfileBuilder LineTo(double x, double y)
            {
                // A move shorter than 1e-9 on both axes adds no segment but still moves the pen,
                // so repeated points, such as the final LineTo(0, a) after an arc that already
                // ends there, leave no zero-length pieces.
                if (System.Math.Abs(x - _x) > 1e-9 || System.Math.Abs(y - _y) > 1e-9)
                    _tramos.Add(new ArcSegment(_x, _y, x, y, null, null));
                _x = x; _y = y; return this;
            }

            /// <summary>Arco alrededor del centro (x, y) hasta un ángulo absoluto (en grados).</summary>
            public ProfileBuilder ArcTo(double x, double y, double alfaGrados)
            {
                // The radius is the distance from the pen to the given centre, and the end point
                // comes from that radius and the target angle. The arc's end is therefore set by
                // the angle, not by any explicit point.
                double r = System.Math.Sqrt((_x - x) * (_x - x) + (_y - y) * (_y - y));
                double phi0 = System.Math.Atan2(_y - y, _x - x);
                double phi1 = alfaGrados * System.Math.PI / 180.0;
                double delta = phi1 - phi0;
                while (delta > System.Math.PI + 1e-9) delta -= 2 * System.Math.PI;
                while (delta < -(System.Math.PI + 1e-9)) delta += 2 * System.Math.PI;
                // Straight segments store a null midpoint, while arcs store the point halfway
                // along the sweep, which is what tells the two kinds apart.
                double mid = phi0 + delta / 2.0;
                double nx = x + r * System.Math.Cos(phi1), ny = y + r * System.Math.Sin(phi1);
                _tramos.Add(new ArcSegment(_x, _y, nx, ny,
                    x + r * System.Math.Cos(mid), y + r * System.Math.Sin(mid)));
                _x = nx; _y = ny; return this;
            }

            /// <summary>Cierra el perfil volviendo al origen.</summary>
            public List<ArcSegment> Close()
            {
                // Closing adds the last edge only if the pen is not already at the start. The
                // builder's own list is returned, so later calls on the same builder would extend
                // it.
                LineTo(_x0, _y0);
                return _tramos;
            }
        }

        /// <summary>
        /// Devuelve el perfil cerrado del zócalo con el alto y el espesor dados.
        /// </summary>
        public static List<ArcSegment> BuildProfile(SkirtingDesign tipo, double alto, double espesor)
        {
            double a = alto, e = espesor;
            // Every skirting shape starts with the bottom edge from (0,0) to (e,0), then climbs
            // the front face at x = e. It finishes along the top to (0,a) and closes down the back
            // at x = 0.
            ProfileBuilder p = new ProfileBuilder(0, 0).LineTo(e, 0);
            switch (tipo)
            {
                case SkirtingDesign.Bisel:
                    p.LineTo(e, a - e).LineTo(0.3 * e, a);
                    break;
                case SkirtingDesign.Sombra:
                    // The groove is r deep and 4 mm tall, with its top 10 mm below the top edge.
                    // If its bottom would sit under a third of the height, the Recto shape is used
                    // instead. For example, a = 20 mm gives jamba1 = 6 mm < 6.67 mm, so it falls
                    // back.
                    double r = System.Math.Min(3.0 * Mm, e / 2.0); // 3 mm
                    double jamba1 = a - 14.0 * Mm, jamba2 = a - 10.0 * Mm;
                    if (jamba1 < a / 3.0) goto default;
                    p.LineTo(e, jamba1).LineTo(e - r, jamba1).LineTo(e - r, jamba2).LineTo(e, jamba2).LineTo(e, a);
                    break;
                case SkirtingDesign.Clasico:
                    // Quarter round at the top: from (e, a-e) about centre (0, a-e), r = e, phi0 =
                    // 0, and the end angle is 90°, so the arc ends at (0, a) with its midpoint at
                    // 45°.
                    p.LineTo(e, a - e).ArcTo(0, a - e, 90);
                    break;
                case SkirtingDesign.Colonial:
                    double m = e / 2.0;
                    // Cove then bead, both of radius e/2. The first arc goes from (e, a-e) about
                    // (e, a-m) with phi0 = -90° to -180°, ending at (m, a-m). The second goes
                    // about (0, a-m) from 0° to 90°, ending at (0, a).
                    p.LineTo(e, a - 2 * m).ArcTo(e, a - m, -180).ArcTo(0, a - m, 90);
                    break;
                case SkirtingDesign.Escalonado:
                    p.LineTo(e, 0.78 * a).LineTo(0.55 * e, 0.78 * a).LineTo(0.55 * e, a);
                    break;
                case SkirtingDesign.MediaCana:
                    // Concave cove: from (e, a-e) about centre (e, a), radius e, sweeping from
                    // -90° to -180°, ending at (0, a), so the trailing LineTo(0, a) adds nothing.
                    p.LineTo(e, a - e).ArcTo(e, a, -180);
                    break;
                case SkirtingDesign.ConContrazocalo:
                    double g = System.Math.Max(e, 12.0 * Mm);   // contrazócalo ≥ 12 mm
                    double rr = System.Math.Min(2.0 * Mm, e / 3.0); // 2 mm
                    // Replaces the builder so the foot extends past the face. The bottom runs to
                    // e+g, then a quarter round of radius g about (e, 0) rises to (e, g), followed
                    // by a small top chamfer of size rr.
                    p = new ProfileBuilder(0, 0).LineTo(e + g, 0).ArcTo(e, 0, 90).LineTo(e, a - rr).LineTo(e - rr, a);
                    break;
                case SkirtingDesign.DobleLinea:
                    double s = System.Math.Min(2.5 * Mm, e / 2.0);
                    double z = 3.0 * Mm;  // 3 mm
                    double d1 = a - 12.0 * Mm, d1b = a - 24.0 * Mm;
                    // Two grooves, each 3 mm tall and s deep, sit 24 mm and 12 mm below the top.
                    // When the lower one would fall under a third of the height, the Sombra case
                    // runs instead, and that case can drop further to Recto. For example, a = 30
                    // mm gives d1b = 6 mm < 10 mm, so it falls back.
                    if (d1b < a / 3.0) goto case SkirtingDesign.Sombra;
                    p.LineTo(e, d1b).LineTo(e - s, d1b).LineTo(e - s, d1b + z).LineTo(e, d1b + z).LineTo(e, d1).LineTo(e - s, d1).LineTo(e - s, d1 + z).LineTo(e, d1 + z).LineTo(e, a);
                    break;
                // Also reached by SkirtingDesign.Capa and any design without its own case, as well
                // as by the goto fallbacks above. The top corner is chamfered by q, at most 2 mm
                // and at most a third of the thickness.
                default: // Recto
                    double q = System.Math.Min(2.0 * Mm, e / 3.0);
                    p.LineTo(e, a - q).LineTo(e - q, a);
                    break;
            }
            return p.LineTo(0, a).Close();
        }

        /// <summary>
        /// Perfiles de moldura en unidades adimensionales (desde la esquina (0,0)
        /// hacia abajo), escalados después por <paramref name="escala"/>.
        /// </summary>
        public static List<ArcSegment> BuildScaledProfile(MoldingDesign tipo, double escala)
        {
            ProfileBuilder p;
            switch (tipo)
            {
                case MoldingDesign.Escalonada:
                    // Molding shapes start at (0,0), run along the top edge y = 0, and work down
                    // to y = -1. The shared closing steps below add the edge to (0,-1) and the
                    // back edge up x = 0.
                    p = new ProfileBuilder(0, 0).LineTo(0.65, 0).LineTo(0.65, -0.3).LineTo(0.43, -0.3).LineTo(0.43, -0.65).LineTo(0.21, -0.65).LineTo(0.21, -1);
                    break;
                case MoldingDesign.Bisel:
                    p = new ProfileBuilder(0, 0).LineTo(0.6, 0).LineTo(0.6, -0.4).LineTo(0, -1);
                    break;
                case MoldingDesign.Clasica:
                    p = new ProfileBuilder(0, 0).LineTo(1, 0).LineTo(1, -0.12).ArcTo(0.12, -0.12, -90).LineTo(0.12, -1);
                    break;
                case MoldingDesign.Colonial:
                    p = new ProfileBuilder(0, 0).LineTo(0.75, 0).LineTo(0.75, -0.1).LineTo(0.68, -0.1).ArcTo(0.68, -0.45, 180).ArcTo(0.12, -0.45, -90).LineTo(0.12, -0.8).LineTo(0.06, -0.8).LineTo(0.06, -1);
                    break;
                case MoldingDesign.Neoclasica:
                    p = new ProfileBuilder(0, 0).LineTo(0.9, 0).LineTo(0.9, -0.08).LineTo(0.8, -0.08).LineTo(0.8, -0.16)
                        .ArcTo(0.8, -0.56, 180).LineTo(0.4, -0.62).LineTo(0.25, -0.62).ArcTo(0.25, -0.74, -90)
                        .LineTo(0.1, -0.86).LineTo(0.1, -1);
                    break;
                case MoldingDesign.Minimalista:
                    // Small round: from (0.47, 0) about (0.47, -0.08), r = 0.08, sweeping from 90°
                    // to 0°, ending at (0.55, -0.08).
                    p = new ProfileBuilder(0, 0).LineTo(0.47, 0).ArcTo(0.47, -0.08, 0).LineTo(0.55, -0.18)
                        .LineTo(0.45, -0.18).LineTo(0.38, -1);
                    break;
                case MoldingDesign.Barroca:
                    p = new ProfileBuilder(0, 0).LineTo(0.9, 0).LineTo(0.9, -0.06).ArcTo(0.9, -0.36, 180)
                        .ArcTo(0.6, -0.44, -90).LineTo(0.5, -0.52).ArcTo(0.5, -0.82, 180).LineTo(0.2, -0.9)
                        .LineTo(0.08, -0.9).LineTo(0.08, -1);
                    break;
                case MoldingDesign.Transicional:
                    p = new ProfileBuilder(0, 0).LineTo(0.75, 0).LineTo(0.75, -0.07).LineTo(0.69, -0.07).LineTo(0.69, -0.14)
                        .LineTo(0.6, -0.14).LineTo(0.6, -0.3).LineTo(0.52, -0.3).LineTo(0.52, -0.36)
                        .LineTo(0.41, -0.36).LineTo(0.26, -0.9).LineTo(0.26, -0.95).LineTo(0.08, -0.95).LineTo(0.08, -1);
                    break;
                default: // Concava
                    // From (1, -0.12) about (1, -1), r = 0.88, sweeping from 90° to 180°, ending
                    // at (0.12, -1) before the bottom edge to (0, -1).
                    p = new ProfileBuilder(0, 0).LineTo(1, 0).LineTo(1, -0.12).ArcTo(1, -1, 180).LineTo(0, -1);
                    break;
            }
            List<ArcSegment> tramos = p.LineTo(0, -1).Close();

            // Sustitución de las variables unitarias por las dimensiones reales.
            List<ArcSegment> salida = new List<ArcSegment>(tramos.Count);
            // Scaling is uniform on both axes and applies to the midpoints too, so arcs keep their
            // shape. For example, escala 0.5 maps (0.6, -0.4) to (0.3, -0.2), while null midpoints
            // of straight segments stay null.
            foreach (ArcSegment t in tramos)
                salida.Add(new ArcSegment(
                    t.StartX * escala, t.StartY * escala, t.EndX * escala, t.EndY * escala,
                    t.MidX.HasValue ? t.MidX.Value * escala : (double?)null,
                    t.MidY.HasValue ? t.MidY.Value * escala : (double?)null));
            return salida;
        }

        /// <summary>
        /// Short label per skirting design. Capa and any unlisted value get the default entry, the
        /// same one Recto uses.
        /// </summary>
        public static string GetProfileLabel(SkirtingDesign tipo)
        {
            switch (tipo)
            {
                case SkirtingDesign.Bisel: return StringTable.LookupString6472();
                case SkirtingDesign.Sombra: return StringTable.LookupString6473();
                case SkirtingDesign.Clasico: return StringTable.LookupString6474();
                case SkirtingDesign.Colonial: return StringTable.LookupString6475();
                case SkirtingDesign.Escalonado: return StringTable.LookupString6476();
                case SkirtingDesign.MediaCana: return StringTable.LookupString6477();
                case SkirtingDesign.ConContrazocalo: return StringTable.LookupString6478();
                case SkirtingDesign.DobleLinea: return StringTable.LookupString6479();
                default: return StringTable.LookupString6480();
            }
        }

        public static string GetMoldingLabel(MoldingDesign tipo)
        {
            switch (tipo)
            {
                case MoldingDesign.Escalonada: return StringTable.LookupString6481();
                // Bisel and Colonial moldings reuse the same lookups as the skirting designs of
                // the same name.
                case MoldingDesign.Bisel: return StringTable.LookupString6472();
                case MoldingDesign.Clasica: return StringTable.LookupString6482();
                case MoldingDesign.Colonial: return StringTable.LookupString6475();
                case MoldingDesign.Neoclasica: return StringTable.LookupString6483();
                case MoldingDesign.Minimalista: return StringTable.LookupString6484();
                case MoldingDesign.Barroca: return StringTable.LookupString6485();
                case MoldingDesign.Transicional: return StringTable.LookupString6486();
                default: return StringTable.LookupString6487();
            }
        }

        /// <summary>
        /// Design and text pairs in display order, separate from the short labels above. As static
        /// initializers, these lookups run once when the class is first used.
        /// </summary>
        public static readonly (SkirtingDesign, string)[] Zocalos = new (SkirtingDesign, string)[]
        {
            (SkirtingDesign.Capa, StringTable.LookupString6488()),
            (SkirtingDesign.Recto, StringTable.LookupString6489()),
            (SkirtingDesign.Bisel, StringTable.LookupString6490()),
            (SkirtingDesign.Sombra, StringTable.LookupString6491()),
            (SkirtingDesign.DobleLinea, StringTable.LookupString6492()),
            (SkirtingDesign.Escalonado, StringTable.LookupString6493()),
            (SkirtingDesign.Clasico, StringTable.LookupString6494()),
            (SkirtingDesign.MediaCana, StringTable.LookupString6495()),
            (SkirtingDesign.Colonial, StringTable.LookupString6496()),
            (SkirtingDesign.ConContrazocalo, StringTable.LookupString6497())
        };

        public static readonly (MoldingDesign, string)[] Molduras = new (MoldingDesign, string)[]
        {
            (MoldingDesign.Concava, StringTable.LookupString6498()),
            (MoldingDesign.Minimalista, StringTable.LookupString6499()),
            (MoldingDesign.Escalonada, StringTable.LookupString6500()),
            (MoldingDesign.Bisel, StringTable.LookupString6501()),
            (MoldingDesign.Transicional, StringTable.LookupString6502()),
            (MoldingDesign.Clasica, StringTable.LookupString6503()),
            (MoldingDesign.Colonial, StringTable.LookupString6504()),
            (MoldingDesign.Neoclasica, StringTable.LookupString6505()),
            (MoldingDesign.Barroca, StringTable.LookupString6506())
        };
    }

    // =====================================================================
    //  SELECCIÓN DE CARAS
    // =====================================================================

    internal static class WallSelection
    {
        /// <summary>
        /// Pide caras de muros, suelos, cubiertas, techos, pilares o vigas.
        /// Las caras inclinadas no se admiten.
        /// </summary>
        public static List<Reference> PickReferences(UIDocument uiDoc, string prompt)
        {
            // Always returns a list, never null. If the user cancels the pick, the
            // OperationCanceledException is caught and an empty list comes back.
            try
            {
                IList<Reference> sel = uiDoc.Selection.PickObjects(
                    ObjectType.Face, new HostSelectionFilter(uiDoc.Document), prompt);
                return sel == null ? new List<Reference>() : sel.ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return new List<Reference>(); }
        }

        public static (int, int, int) CountByOrientation(Document doc, IEnumerable<Reference> refs)
        {
            // Counts are returned as (walls, floors, ceilings) for Muro, Piso and Techo.
            // References with no PlanarFaceInfo, and any other orientation such as Inclinada, are
            // not counted. For example, a wall face, a floor face and a sloped face give (1, 1,
            // 0).
            int m = 0, s = 0, t = 0;
            foreach (Reference r in refs)
            {
                PlanarFaceInfo gm = PlanarFaceInfo.Create(doc, r);
                if (gm == null) continue;
                switch (gm.Orientacion)
                {
                    case FaceOrientation.Muro: m++; break;
                    case FaceOrientation.Piso: s++; break;
                    case FaceOrientation.Techo: t++; break;
                }
            }
            return (m, s, t);
        }

        /// <summary>Muros, suelos, cubiertas, techos, pilares y vigas que no sean ya acabados.</summary>
        public static bool IsTargetElement(Element e)
        {
            // Finish elements are rejected before the type checks, so faces of existing finishes
            // are never offered.
            if (e == null || FinishHelpers.IsFinishElement(e)) return false;
            if (e is Wall || e is Floor || e is RoofBase || e is Ceiling) return true;
            // An element with no category gives a null value here, which matches none of the three
            // comparisons and so is rejected.
            long? c = e.Category == null ? (long?)null : ModelExtensions.ElementIdToLong(e.Category.Id);
            return c == (long)BuiltInCategory.OST_StructuralColumns
                || c == (long)BuiltInCategory.OST_Columns
                || c == (long)BuiltInCategory.OST_StructuralFraming;
        }

        /// <summary>
        /// Keeps the document because AllowReference receives only a reference and has to resolve
        /// its element and face from it.
        /// </summary>
        private class HostSelectionFilter : ISelectionFilter
        {
            private readonly Document _doc;
            public HostSelectionFilter(Document doc) { _doc = doc; }

            public bool AllowElement(Element e) => WallSelection.IsTargetElement(e);

            // Solo caras planas reconocidas que no estén inclinadas.
            public bool AllowReference(Reference r, XYZ pos)
            {
                // The owning element is checked again here, and then the face must be recognised
                // as planar and not sloped to be accepted.
                if (!WallSelection.IsTargetElement(_doc.GetElement(r))) return false;
                PlanarFaceInfo gm = PlanarFaceInfo.Create(_doc, r);
                return gm != null && gm.Orientacion != FaceOrientation.Inclinada;
            }
        }
    }
}
