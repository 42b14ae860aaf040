/*
 * Measures element geometry for cost estimates. GetFaceAreas flattens an element's geometry into
 * solids with positive volume, including those nested in family instances. It sorts every face
 * into side, bottom or top by the Z component of its normal, sums the areas in internal units, and
 * converts each sum to square meters once at the end. The other public methods return the axis
 * length from a LocationCurve or the bounding-box height. Every method returns zero or Vacio
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using Autodesk.Revit.DB;
using Diagnostics2;

namespace Budgeting
{
    /// <summary>
    /// Descomposicion de la geometria de un elemento en sus caras laterales, de fondo y superiores.
    /// Cada elemento se reduce a sus Solid reales (aplanando instancias de familia) y cada cara
    /// se clasifica segun la componente Z de su normal.
    /// </summary>
    public static class GeometryAreas
    {
        /// <summary>
        /// Faces whose normal Z is below this in magnitude count as side faces; for a unit normal
        /// this allows about 5.7 degrees of tilt, so Z = 0.05 is lateral, 0.2 is top and -0.2 is
        /// bottom.
        /// </summary>
        private const double ToleranciaNormal = 0.1;

        /// <summary>
        /// One shared Options instance is reused by every call; fine detail asks for the most
        /// detailed geometry, and references are skipped because only areas are read.
        /// </summary>
        private static readonly Options OpcionesGeometria = new Options
        {
            ComputeReferences = false,
            IncludeNonVisibleObjects = false,
            DetailLevel = ViewDetailLevel.Fine
        };

        /// <summary>Descompone un elemento en sus tres caras canonicas (o Vacio).</summary>
        public static MarginValues GetFaceAreas(Element elemento)
        {
            if (elemento == null) return MarginValues.Vacio;
            try
            {
                // The sums stay in internal units across all solids so that rounding from unit
                // conversion happens only once per side.
                double lat = 0, fondo = 0, sup = 0;
                bool hayGeo = false;
                GeometryElement geometria = elemento.get_Geometry(OpcionesGeometria);
                if (geometria == null) return MarginValues.Vacio;
                foreach (Solid solid in EnumerateSolids(geometria))
                {
                    // The flag separates an element with no qualifying solid, which returns Vacio,
                    // from one whose solids exist but whose sums may still be zero.
                    hayGeo = true;
                    AccumulateFaceAreas(solid, ref lat, ref fondo, ref sup);
                }
                if (!hayGeo) return MarginValues.Vacio;
                return new MarginValues
                {
                    Laterales = ToSquareMeters(lat),
                    Fondo = ToSquareMeters(fondo),
                    Superior = ToSquareMeters(sup),
                    Fuente = StringTable.GetString2382()
                };
            }
            catch (Exception ex)
            {
                // Any exception is logged with the element id and absorbed, so callers get Vacio
                // rather than an exception; elemento cannot be null here because of the earlier
                // guard.
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString2384(),
                    string.Format(StringTable.GetString2385(), elemento.Id, ex.Message), ex);
                return MarginValues.Vacio;
            }
        }

        /// <summary>Medida del elemento segun la cara indicada.</summary>
        public static decimal GetMeasure(Element elemento, FinishSide cara) => GetFaceAreas(elemento).SumFlags(cara);

        /// <summary>
        /// Area lateral del elemento (m2) dividida entre <paramref name="area"/>; cero si el area no es
        /// positiva o si el elemento no tiene medida.
        /// </summary>
        public static decimal GetLateralArea(Element elemento, decimal area)
        {
            // A non-positive divisor returns zero before any geometry is read, which avoids
            // division by zero.
            if (area <= 0m) return 0m;
            MarginValues caras = GetFaceAreas(elemento);
            // Example: 12 m2 of side area with area 4 gives 3.
            return caras.EsMedida ? caras.Laterales / area : 0m;
        }

        /// <summary>Longitud del eje (m) de un elemento con LocationCurve.</summary>
        public static decimal GetCurveLength(Element elemento)
        {
            try
            {
                // A null element, a point-based location or a missing curve all yield 0.
                if (!(elemento?.Location is LocationCurve curva) || curva.Curve == null) return 0m;
                return (decimal)UnitUtils.ConvertFromInternalUnits(curva.Curve.Length, UnitTypeId.Meters);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString2386(),
                    string.Format(StringTable.GetString2387(), elemento?.Id, ex.Message), ex);
                return 0m;
            }
        }

        /// <summary>Altura (m) de la caja envolvente del elemento en Z.</summary>
        public static decimal GetBoundingHeight(Element elemento)
        {
            try
            {
                // Passing null requests the model bounding box rather than one tied to a view.
                BoundingBoxXYZ bb = elemento?.get_BoundingBox(null);
                if (bb == null) return 0m;
                return (decimal)UnitUtils.ConvertFromInternalUnits(bb.Max.Z - bb.Min.Z, UnitTypeId.Meters);
            }
            catch
            {
                // Failures here return zero without being logged, unlike the other measuring
                // methods.
                return 0m;
            }
        }

        /// <summary>
        /// Solids de una GeometryElement aplanando instancias de familia.
        /// Solo Volume > 0 y Faces.Size > 0, que desecha voids y artefactos.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Solid> EnumerateSolids(GeometryElement geo)
        {
            // The method is recursive and lazy: solids are yielded as the caller iterates, and
            // instances are flattened to any depth.
            foreach (GeometryObject objeto in geo)
            {
                if (objeto is Solid directo)
                {
                    // Solids below the threshold are dropped entirely, including their faces, and
                    // a solid is never descended into.
                    if (directo.Volume > 1e-9 && directo.Faces.Size > 0) yield return directo;
                    continue;
                }
                if (objeto is GeometryInstance instancia)
                {
                    // Instance geometry is expanded and passed back through the same filter.
                    GeometryElement interno = instancia.GetInstanceGeometry();
                    if (interno == null) continue;
                    foreach (Solid anidado in EnumerateSolids(interno)) yield return anidado;
                }
            }
        }

        /// <summary>Suma el area (unidades internas) de las caras de un Solid segun la componente Z de su normal.</summary>
        private static void AccumulateFaceAreas(Solid solid, ref double lat, ref double fondo, ref double sup)
        {
            foreach (Face cara in solid.Faces)
            {
                double area = cara.Area;
                // Degenerate faces are skipped so they do not reach the normal computation.
                if (area <= 1e-9) continue;
                double z = GetNormalZ(cara);
                // The side test runs first, so only clearly tilted faces reach the sign test; a
                // face with Z exactly 0.1 already counts as bottom or top.
                if (Math.Abs(z) < ToleranciaNormal) lat += area;
                else if (z < 0) fondo += area;
                else sup += area;
            }
        }

        /// <summary>Normal.Z de caras planas y, en otras, la normal en el centro UV.</summary>
        private static double GetNormalZ(Face cara)
        {
            // Planar faces have a constant normal, so no sampling is needed.
            if (cara is PlanarFace plano) return plano.FaceNormal.Z;
            // Curved faces are classified whole by the single normal at the centre of their UV
            // box; if that fails, 0 is returned, which files the face as lateral.
            try
            {
                BoundingBoxUV uv = cara.GetBoundingBox();
                UV centro = new UV((uv.Min.U + uv.Max.U) / 2.0, (uv.Min.V + uv.Max.V) / 2.0);
                return cara.ComputeNormal(centro).Z;
            }
            catch { return 0; }
        }

        /// <summary>Convierte un area interna a m2 (cero si no es positiva).</summary>
        private static decimal ToSquareMeters(double area)
        {
            // Non-positive sums return zero without calling the conversion.
            if (area <= 0) return 0m;
            return (decimal)UnitUtils.ConvertFromInternalUnits(area, UnitTypeId.SquareMeters);
        }
    }
}
