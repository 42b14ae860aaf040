/*
 * Finds the planar face of an element's geometry that lies farthest along a search direction and
 * keeps a reference to it. There are two copies of this search, and they differ only in the state
 * struct they update by ref. The search walks the solids under a transform and goes one level into
 * a geometry instance, combining its transform with the current one. Inside that instance, face
 * references are converted through ReferenciaDeInstancia. The file also builds display names,
 * clamps a JSON channel byte and supplies handlers for imports and transaction failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace MelmeBex.Mcp
{
    public sealed partial class RevitToolProvider : IToolProvider
    {
        /// <summary>
        /// Call with profundidad 0. Only geometry instances met at that level are entered, so
        /// instances nested inside a symbol are not searched. The best projection so far is kept in
        /// a.mejorValor and its reference in a.mejor. If no face qualifies, both keep the values
        /// they had on entry.
        /// </summary>
        private static void FindTopFace(GeometryElement ge, Transform t, FamilyInstance instancia, int profundidad, ref RevitToolProvider.FaceHitSearch a)
        {
            foreach (GeometryObject g in ge)
            {
                Solid s = g as Solid;
                if (s != null && s.Faces.Size > 0)
                {
                    foreach (Face cara in s.Faces)
                    {
                        PlanarFace f = cara as PlanarFace;
                        if (f == null || cara.Reference == null) continue;
                        // The face normal, mapped to model space, must lie within about 2.6
                        // degrees of a.dir, because its dot product must be at least 0.999. Side
                        // faces and faces pointing the other way are skipped.
                        if (t.OfVector(f.FaceNormal).Normalize().DotProduct(a.dir) < 0.999) continue; // no es un testero
                        // The face is planar and perpendicular to a.dir, so its origin's
                        // projection gives the face's position along a.dir. For example, with
                        // a.dir (0,0,1) and a transformed origin at z 3.2, v is 3.2.
                        double v = t.OfPoint(f.Origin).DotProduct(a.dir);
                        // A face must beat the current best by more than 1e-9, so among coplanar
                        // faces the first one found is kept.
                        if (v <= a.mejorValor + 1e-09) continue;
                        Reference r = instancia != null ? RevitToolProvider.ReferenciaDeInstancia(a.doc, instancia, cara.Reference) : cara.Reference;
                        // If the instance reference cannot be built, the face is skipped and the
                        // previous best stays in place.
                        if (r == null) continue;
                        a.mejorValor = v;
                        a.mejor = r;
                    }
                }
                else if (g is GeometryInstance gi && profundidad == 0)
                    RevitToolProvider.FindTopFace(gi.GetSymbolGeometry(), t.Multiply(gi.Transform), a.CurrentElement as FamilyInstance, profundidad + 1, ref a);
            }
        }

        /// <summary>
        /// Reads Payload[i] as an integer and clamps it to 0..255, so 300 gives 255 and -5 gives 0.
        /// GetInt32 throws if the element is not a number that fits in an int.
        /// </summary>
        private static byte ReadChannelByte(int i, ref RevitToolProvider.ChannelValues a)
        {
            return (byte)Math.Max(0, Math.Min(255, a.Payload[i].GetInt32()));
        }

        /// <summary>
        /// Runs the same search as FindTopFace, but over FaceHitSearchBuffer state. It recurses
        /// into itself, so the two searches never mix their state.
        /// </summary>
        private static void FindTopFaceBuffered(GeometryElement ge, Transform t, FamilyInstance instancia, int profundidad, ref RevitToolProvider.FaceHitSearchBuffer a)
        {
            foreach (GeometryObject g in ge)
            {
                Solid s = g as Solid;
                if (s != null && s.Faces.Size > 0)
                {
                    foreach (Face cara in s.Faces)
                    {
                        PlanarFace f = cara as PlanarFace;
                        if (f == null || cara.Reference == null) continue;
                        if (t.OfVector(f.FaceNormal).Normalize().DotProduct(a.dir) < 0.999) continue; // no es un testero
                        double v = t.OfPoint(f.Origin).DotProduct(a.dir);
                        if (v <= a.mejorValor + 1e-09) continue;
                        Reference r = instancia != null ? RevitToolProvider.ReferenciaDeInstancia(a.doc, instancia, cara.Reference) : cara.Reference;
                        if (r == null) continue;
                        a.mejorValor = v;
                        a.mejor = r;
                    }
                }
                else if (g is GeometryInstance gi && profundidad == 0)
                    RevitToolProvider.FindTopFaceBuffered(gi.GetSymbolGeometry(), t.Multiply(gi.Transform), a.CurrentElement as FamilyInstance, profundidad + 1, ref a);
            }
        }

        /// <summary>
        /// Prefixes the family name when there is one, so family "Muro" with type "200mm" gives
        /// "Muro: 200mm" and a type without a family gives just "200mm".
        /// </summary>
        internal static string GetTypeDisplayName(ElementType t) => string.IsNullOrEmpty(t.FamilyName) ? t.Name : t.FamilyName + ": " + t.Name;
        /// <summary>Nombre (familia: tipo) de un símbolo.</summary>
        internal static string GetSymbolDisplayName(FamilySymbol s) => s.Family.Name + ": " + s.Name;
        internal static string GetTypeLabel(ElementType t) => string.IsNullOrEmpty(t.FamilyName) ? t.Name : t.FamilyName + ": " + t.Name;
        /// <summary>Nombre de un local (vacío si no tiene).</summary>
        internal static string GetRoomName(Room r) => r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? string.Empty;

        /// <summary>Ante nombres de tipo duplicados, usa los tipos del destino.</summary>
        private sealed class UsarTiposDelDestino : IDuplicateTypeNamesHandler
        {
            /// <summary>
            /// Always keeps the destination's types when copied elements bring type names that
            /// already exist.
            /// </summary>
            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args) => DuplicateTypeAction.UseDestinationTypes;
        }

        /// <summary>Borra los avisos (no los errores) y guarda su texto.</summary>
        private sealed class AvisosSilenciados : IFailuresPreprocessor
        {
            /// <summary>
            /// Gathers the text of every deleted warning, adding to the list on each call.
            /// </summary>
            public List<string> Textos { get; } = new List<string>();
            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                foreach (FailureMessageAccessor f in fa.GetFailureMessages())
                {
                    if (f.GetSeverity() != FailureSeverity.Warning) continue; // deja pasar los errores
                    Textos.Add(f.GetDescriptionText());
                    fa.DeleteWarning(f);
                }
                // Returns Continue in every case; errors are not deleted, so they remain for the
                // rest of failure processing.
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// Holds an element id, a type label and two corner coordinates, all fixed at construction;
        /// the constructor does not order the corners.
        /// </summary>
        private readonly struct Caja
        {
            public Caja(long id, string tipo, double x0, double y0, double x1, double y1) { Id = id; Tipo = tipo; X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }
            public long Id { get; } public string Tipo { get; }
            public double X0 { get; } public double Y0 { get; } public double X1 { get; } public double Y1 { get; }
        }
    }
}
