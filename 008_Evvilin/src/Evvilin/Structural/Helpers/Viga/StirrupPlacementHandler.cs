/*
 * Computes where stirrups go along a beam and builds each one as a closed rectangular rebar in the
 * beam's cross-section. Positions come from zones, each a stirrup count and a spacing in meters.
 * They are laid from the start cover, or mirrored from both covers, and
 * CalculateSmartSpacingPositions fills the remaining stretch with a spacing adjusted to fit.
 * ObtenerSeccionViga takes the section size from the geometry and the bounding box, and
 * CrearEstriboEnPosicion places one stirrup at a given distance along the beam line.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB.Structure.StructuralSections;
using App.Resources;
using Core;
using Evvilin.Structural.Models.Viga;

namespace Evvilin.Structural.Helpers.Viga
{
    public partial class StirrupPlacementHandler : IExternalEventHandler
    {
        private Document doc;
        /// <summary>
        /// Read by CrearEstriboEnPosicion for the bar and hook types, so SetParameters must run
        /// before any stirrup is created.
        /// </summary>
        private StirrupParameters parameters;

        public event Action<bool, string> OnOperationComplete;

        public StirrupPlacementHandler(UIDocument uiDoc)
        {
            doc = uiDoc.Document;
        }

        public void SetParameters(StirrupParameters p) => parameters = p;

        /// <summary>
        /// Returns sorted positions in feet, measured from the start of the beam line. Zone
        /// spacings and the remainder spacing are in meters and are converted at 3.28084 feet per
        /// meter.
        /// </summary>
        private List<double> CalcularPosicionesCorrectas(double longitudVigaFt, double recubrimientoFt, List<(int cantidad, double espaciadoM)> zonas, double restoEspaciadoM, bool ambosSentidos)
        {
            double restoEspaciadoFt = restoEspaciadoM * Constants.METERS_TO_FEET;
            double startFt = recubrimientoFt;
            double endFt = longitudVigaFt - recubrimientoFt;

            // In both-ends mode the same zones are laid inward from each cover. For example, a 20
            // ft beam with 0.2 ft cover and zone (3, 0.10 m) gives 0.2, 0.528 and 0.856 on the
            // left, and 19.8, 19.472 and 19.144 on the right. The left run stops at mid-beam and
            // the right one a spacing (less 0.01 ft) short of the left run's last stirrup.
            if (ambosSentidos)
            {
                var posLeft = new List<double>();
                double currentLeft = startFt;
                bool first = false;
                double midFt = (startFt + endFt) / 2;
                bool lleno = false;
                foreach (var zona in zonas)
                {
                    if (zona.cantidad <= 0 || zona.espaciadoM <= 0) continue;
                    double espFt = zona.espaciadoM * Constants.METERS_TO_FEET;
                    for (int i = 0; i < zona.cantidad; i++)
                    {
                        // The first flag spans all zones, so only the very first stirrup sits at
                        // the cover. Every later one, including a new zone's first, adds that
                        // zone's spacing.
                        if (!first) { posLeft.Add(currentLeft); first = true; }
                        else { if (currentLeft + espFt > midFt) { lleno = true; break; } currentLeft += espFt; posLeft.Add(currentLeft); }
                    }
                    if (lleno) break;
                }
                double midCorrectedLeft = currentLeft;

                var posRight = new List<double>();
                double currentRight = endFt;
                first = false;
                lleno = false;
                foreach (var zona in zonas)
                {
                    if (zona.cantidad <= 0 || zona.espaciadoM <= 0) continue;
                    double espFt = zona.espaciadoM * Constants.METERS_TO_FEET;
                    for (int i = 0; i < zona.cantidad; i++)
                    {
                        if (!first) { posRight.Add(currentRight); first = true; }
                        else { if (currentRight - espFt < midCorrectedLeft + espFt - 0.01) { lleno = true; break; } currentRight -= espFt; posRight.Add(currentRight); }
                    }
                    if (lleno) break;
                }
                double midCorrectedRight = currentRight;

                var midPositions = new List<double>();
                // The middle is filled only if the remainder spacing exceeds 0.01 ft and the gap
                // between the two innermost stirrups is more than half of it.
                if (restoEspaciadoFt > 0.01)
                {
                    double gap = midCorrectedRight - midCorrectedLeft;
                    if (gap > restoEspaciadoFt * 0.5)
                    {
                        midPositions = CalculateSmartSpacingPositions(midCorrectedLeft, midCorrectedRight, restoEspaciadoM);
                    }
                }

                var allPositions = new List<double>();
                allPositions.AddRange(posLeft);
                allPositions.AddRange(midPositions);
                allPositions.AddRange(posRight);
                return allPositions.Distinct().OrderBy(p => p).ToList();
            }
            else
            {
                var huecosCentro = new List<double>();
                double currentPos = startFt;
                bool first = true;
                foreach (var zona in zonas)
                {
                    if (zona.cantidad <= 0 || zona.espaciadoM <= 0) continue;
                    double espFt = zona.espaciadoM * Constants.METERS_TO_FEET;
                    for (int i = 0; i < zona.cantidad; i++)
                    {
                        // A position at or past endFt is not added and ends both loops, which also
                        // leaves no room for the remainder.
                        if (!first) { currentPos += espFt; if (currentPos >= endFt) break; huecosCentro.Add(currentPos); }
                        else { first = false; huecosCentro.Add(currentPos); }
                    }
                    if (currentPos >= endFt) break;
                }
                double centroEnd = currentPos;
                if (restoEspaciadoFt > 0.01 && centroEnd < endFt)
                {
                    // Smart spacing stops short of endFt, so in this mode no stirrup is placed at
                    // the far cover.
                    var espaciadoSmart = CalculateSmartSpacingPositions(centroEnd, endFt, restoEspaciadoM);
                    huecosCentro.AddRange(espaciadoSmart);
                }
                return huecosCentro.Distinct().OrderBy(p => p).ToList();
            }
        }

        /// <summary>
        /// Returns positions strictly between startFt and endFt, without startFt itself. The
        /// stretch is split into as many nominal steps as fit, and the leftover length is spread
        /// over them.
        /// </summary>
        private List<double> CalculateSmartSpacingPositions(double startFt, double endFt, double nominalSpacingM)
        {
            var positions = new List<double>();
            double availableLength = endFt - startFt;

            if (availableLength < 0.01)
                return positions;

            double nominalSpacingFt = nominalSpacingM * Constants.METERS_TO_FEET;
            double minSpacingM = nominalSpacingM * 0.85;
            double maxSpacingM = nominalSpacingM * 1.15;

            int estimatedCount = (int)Math.Floor(availableLength / nominalSpacingFt);

            if (estimatedCount <= 0)
                return positions;

            double remainingLength = availableLength - (estimatedCount * nominalSpacingFt);
            double remainingM = remainingLength * Constants.FEET_TO_METERS;
            // For example, a 1 m stretch with a nominal 0.3 m fits 3 steps with 0.1 m left over,
            // giving 0.3 + 0.1/3 = 0.333 m, which is within 0.255 to 0.345 m.
            double calculatedSpacing = nominalSpacingM + (remainingM / estimatedCount);

            // If spreading the leftover makes the steps too long, one more step is added. For
            // example, 0.5 m at a nominal 0.3 m gives 1 step of 0.5 m, then 2 steps of 0.25 m,
            // which the clamp below raises to 0.255 m.
            if (calculatedSpacing > maxSpacingM && estimatedCount > 0)
            {
                estimatedCount++;
                calculatedSpacing = availableLength * Constants.FEET_TO_METERS / estimatedCount;
            }

            if (calculatedSpacing < minSpacingM)
                calculatedSpacing = minSpacingM;
            else if (calculatedSpacing > maxSpacingM)
                calculatedSpacing = maxSpacingM;

            double finalSpacingFt = calculatedSpacing * Constants.METERS_TO_FEET;
            double currentPos = startFt;

            for (int i = 0; i < estimatedCount; i++)
            {
                currentPos += finalSpacingFt;

                // A step that lands within 0.01 ft of endFt, or beyond it, is not added. In the 1
                // m example the third step lands on the end, so it is dropped and two positions
                // remain.
                if (currentPos >= endFt - 0.01)
                {
                    break;
                }

                positions.Add(currentPos);
            }

            return positions;
        }

        /// <summary>
        /// Measures the solid geometry along the beam's local Y axis for the width, and projects the
        /// bounding-box diagonal onto local Z for the height (and onto Y when there is no solid), in
        /// feet. Throws when the element has no model bounding box.
        /// </summary>
        private (double width, double height, XYZ center) ObtenerSeccionViga(FamilyInstance fi)
        {
            var bb = fi.get_BoundingBox(null) ?? throw new Exception(ResourceStrings.GetString181());
            Transform t = fi.GetTransform();
            XYZ basisY = t.BasisY.Normalize();
            XYZ basisZ = t.BasisZ.Normalize();

            XYZ delta = bb.Max - bb.Min;
            double width = ExtensionEnEje(fi, basisY) ?? Math.Abs(delta.DotProduct(basisY));
            double height = Math.Abs(delta.DotProduct(basisZ));
            XYZ center = (bb.Min + bb.Max) * 0.5;
            return (width, height, center);
        }

        private static double? ExtensionEnEje(FamilyInstance fi, XYZ eje)
        {
            double min = double.MaxValue, max = double.MinValue;
            AcumularExtension(fi.get_Geometry(new Options()), eje, ref min, ref max);
            return max >= min ? max - min : (double?)null;
        }

        private static void AcumularExtension(GeometryElement geo, XYZ eje, ref double min, ref double max)
        {
            if (geo == null) return;
            foreach (GeometryObject obj in geo)
            {
                if (obj is Solid s)
                {
                    foreach (Edge e in s.Edges)
                        foreach (XYZ p in e.Tessellate())
                        {
                            double d = p.DotProduct(eje);
                            min = Math.Min(min, d);
                            max = Math.Max(max, d);
                        }
                }
                else if (obj is GeometryInstance gi)
                {
                    AcumularExtension(gi.GetInstanceGeometry(), eje, ref min, ref max);
                }
            }
        }

        private bool CrearEstriboEnPosicion(FamilyInstance fi, Line lineaViga, double posicionFt, (double width, double height, XYZ center) seccion, double recubrimientoFt)
        {
            Transform t = fi.GetTransform();
            XYZ basisX = t.BasisX.Normalize();
            XYZ basisY = t.BasisY.Normalize();
            XYZ basisZ = t.BasisZ.Normalize();

            // Converts the distance to a normalized line parameter clamped to 0..1, so a position
            // beyond either end of the line lands on that endpoint.
            double parametro = Math.Max(0, Math.Min(1, posicionFt / lineaViga.Length));
            XYZ puntoEje = lineaViga.Evaluate(parametro, true);

            var bb = fi.get_BoundingBox(null);
            XYZ centroBB = (bb.Min + bb.Max) * 0.5;
            // The offsets of the bounding-box center from the axis point in Y and Z carry the
            // section center, which may lie off the line, to this cross-section.
            double offsetY2 = (centroBB - puntoEje).DotProduct(basisY);
            double offsetZ2 = (centroBB - puntoEje).DotProduct(basisZ);

            XYZ centroSeccionEnViga = puntoEje + basisY * offsetY2 + basisZ * offsetZ2;

            // Cover is taken off both sides, and a result below 0.05 ft is raised to 0.05 ft so
            // the rectangle never collapses.
            double stirrupWidth = Math.Max(seccion.width - 2 * recubrimientoFt, 0.05);
            double stirrupHeight = Math.Max(seccion.height - 2 * recubrimientoFt, 0.05);

            double halfW = stirrupWidth / 2;
            double halfH = stirrupHeight / 2;

            XYZ p1 = centroSeccionEnViga - basisY * halfW - basisZ * halfH;
            XYZ p2 = centroSeccionEnViga + basisY * halfW - basisZ * halfH;
            XYZ p3 = centroSeccionEnViga + basisY * halfW + basisZ * halfH;
            XYZ p4 = centroSeccionEnViga - basisY * halfW + basisZ * halfH;

            var curvas = new List<Curve>
            {
                Line.CreateBound(p1, p2),
                Line.CreateBound(p2, p3),
                Line.CreateBound(p3, p4),
                Line.CreateBound(p4, p1)
            };

            XYZ normalPlano = basisX;

            try
            {
                var estribo = RevitApiExtensions.CreateRebarFromCurves(doc, RebarStyle.StirrupTie, parameters.TipoBarra, parameters.TipoGancho, parameters.TipoGancho, fi, normalPlano, curvas, parameters.OrientacionGanchoI, parameters.OrientacionGanchoF, true, true);
                return estribo != null;
            }
            catch
            {
                // If creating the hooked tie throws, a standard bar without hooks is tried
                // instead, and a second exception returns false.
                try
                {
                    var estribo = RevitApiExtensions.CreateRebarFromCurves(doc, RebarStyle.Standard, parameters.TipoBarra, null, null, fi, normalPlano, curvas, RebarTerminationOrientation.Left, RebarTerminationOrientation.Left, true, true);
                    return estribo != null;
                }
                catch
                {
                    return false;
                }
            }
        }

        public string GetName() => ResourceStrings.GetString182();

        public class StirrupParameters
        {
            public IList<Element> SelectedBeams
            {
                get;
                set;
            } = new List<Element>();

            public double Recubrimiento { get; set; }

            public List<(int cantidad, double espaciadoM)> ZonasEspaciado
            {
                get;
                set;
            } = new List<(int cantidad, double espaciadoM)>();

            public double RestoEspaciado { get; set; }

            public RebarBarType TipoBarra { get; set; }

            public RebarHookType TipoGancho { get; set; }

            public RebarTerminationOrientation OrientacionGanchoI { get; set; }

            public RebarTerminationOrientation OrientacionGanchoF { get; set; }

            public bool AmbosSentidos { get; set; }
        }
    }
}
