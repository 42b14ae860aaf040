/*
 * Builds Revit views for reinforcement detailing. DraftingViewFactory makes an empty drafting view
 * and then draws section schemes in it from detail lines, arcs and text notes, with millimetre
 * input converted to feet. SectionViewFactory frames a section view on an element's model bounding
 * box, either along the element's axis or looking straight down. Both classes find a unique view
 * name the same way. When no suitable view type, bounding box or text type exists, they return
 * null or skip the step instead of throwing. Every call creates elements in the document, so it
 * must run inside an open Revit transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Text;

namespace RebarPlacement
{
    /// <summary>
    /// Cria vistas de desenho (Drafting Views) e desenha esquemas de armadura com linhas de detalhe.
    /// </summary>
    public class DraftingViewFactory
    {
        private const double MmToFeet = 0.0032808398950131233;
        /// <summary>
        /// Every bar mark uses this fixed radius, and each layout formula below subtracts it from
        /// the cover so that marks sit fully inside the cover outline.
        /// </summary>
        private const double BarMarkRadius = 0.01968503937007874; // 6 mm
        /// <summary>
        /// The distance in feet between a label and the shape edge it describes. Labels go below
        /// the shape (negative Y) or to its right.
        /// </summary>
        private const double LabelOffset = 0.05;

        private readonly Document _doc;

        public DraftingViewFactory(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Cria uma vista de detalhe vazia (Drafting) com a escala desejada.
        /// </summary>
        public ViewDrafting CreateDraftingView(string viewName, ViewFamilyType viewFamilyType = null)
        {
            // Se não passar o tipo, tenta pegar o primeiro de Drafting disponível
            if (viewFamilyType == null)
            {
                // The first drafting ViewFamilyType the collector returns is used, so the choice
                // follows the collector's order when several exist.
                viewFamilyType = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.Drafting);
            }

            // A document with no drafting view type gives null instead of an exception, so callers
            // must check the result.
            if (viewFamilyType == null) return null;

            var newView = ViewDrafting.Create(_doc, viewFamilyType.Id);
            // If setting the name fails, the exception is discarded and the view keeps the default
            // name Revit gave it.
            try { newView.Name = GetUniqueViewName(viewName); } catch { }
            
            // Configuração padrão do Callout
            newView.DetailLevel = ViewDetailLevel.Fine;
            newView.Scale = 20; // Escala 1:20 padrão para detalhamento

            return newView;
        }

        /// <summary>
        /// Desenha uma seção retangular com barras superiores e inferiores e as cotas de largura e altura.
        /// </summary>
        public void DrawDimensionedPlate(ViewDrafting view, double widthMm, double heightMm,
                                         int topBars, int bottomBars, double barDiameterMm, double coverMm)
        {
            // Conversões para pés
            double w = widthMm * MmToFeet;
            // The drawing origin is the lower-left corner of the concrete outline at (0,0). Every
            // coordinate below is measured from there in feet.
            double h = heightMm * MmToFeet;
            double cover = coverMm * MmToFeet;
            double barR = BarMarkRadius;

            // 1. Contorno do concreto
            DrawRectangle(view, 0, 0, w, h);

            // 2. Contorno do cobrimento
            DrawRectangle(view, cover, cover, w - cover, h - cover);

            // 3. Barras superiores
            double topY = h - cover - barR;
            // Top bars are spread evenly between the two inner cover lines. Example: width 300,
            // cover 30 and 3 bars leave 300−60−12 = 228 mm between the first and last bar centres,
            // so the spacing is 114 mm and the centres fall at 36, 150 and 264 mm. With one bar
            // the spacing is 0 and that bar sits at the left end, not the centre.
            double spacing = topBars > 1 ? (w - 2 * cover - 2 * barR) / (topBars - 1) : 0;
            for (int i = 0; i < topBars; i++)
            {
                double x = cover + barR + spacing * i;
                DrawCircle(view, x, topY, barR);
            }

            // 4. Barras inferiores
            double bottomY = cover + barR;
            // The same even spread is used for the bottom row, so the top and bottom bar counts
            // can differ.
            spacing = bottomBars > 1 ? (w - 2 * cover - 2 * barR) / (bottomBars - 1) : 0;
            for (int i = 0; i < bottomBars; i++)
            {
                double x = cover + barR + spacing * i;
                DrawCircle(view, x, bottomY, barR);
            }

            // Cotas
            AddText(view, w / 2, -LabelOffset, $"{widthMm}{StringTable.GetStringResource221()}");
            // The height label is placed to the right of the outline at mid-height. Both labels
            // append the same string resource after the number.
            AddText(view, w + LabelOffset, h / 2, $"{heightMm}{StringTable.GetStringResource221()}");
        }

        /// <summary>
        /// Desenha uma seção retangular com uma grade de barras distribuída dentro do cobrimento.
        /// </summary>
        public void DrawHoleGrid(ViewDrafting view, double widthMm, double heightMm, int barCount,
                                 double barDiameterMm, double coverMm)
        {
            double w = widthMm * MmToFeet;
            double h = heightMm * MmToFeet;
            double cover = coverMm * MmToFeet;
            double barR = BarMarkRadius;

            DrawRectangle(view, 0, 0, w, h);
            DrawRectangle(view, cover, cover, w - cover, h - cover);

            // Placement of the grid points is left to DialogExtensions.GetRectanglePoints. The
            // bounds passed to it are the bar-centre limits, which are cover plus mark radius in
            // from each edge.
            var points = DialogExtensions.GetRectanglePoints(cover + barR, w - cover - barR, cover + barR, h - cover - barR, barCount);
            foreach (XYZ point in points)
            {
                DrawCircle(view, point.X, point.Y, barR);
            }

            AddText(view, w / 2, -LabelOffset,
                    $"{widthMm}{StringTable.GetStringResource222()}{heightMm}{StringTable.GetStringResource221()}");
        }

        /// <summary>
        /// Desenha uma seção circular com as barras distribuídas ao longo do perímetro.
        /// </summary>
        public void DrawPolarMarkers(ViewDrafting view, double diameterMm, int barCount, double coverMm)
        {
            // The circle's centre is placed at (radius, radius), so the section's bounding square
            // starts at the origin like the rectangular schemes.
            double radius = diameterMm / 2 * MmToFeet;
            double cover = coverMm * MmToFeet;
            double barR = BarMarkRadius;
            double centerX = radius;
            double centerY = radius;

            DrawCircle(view, centerX, centerY, radius);
            DrawCircle(view, centerX, centerY, radius - cover);

            // Bar centres lie on a ring one cover plus one mark radius inside the outer circle.
            // Example: diameter 600 and cover 75 give a ring radius of 300−75−6 = 219 mm.
            double ringRadius = radius - cover - barR;
            for (int i = 0; i < barCount; i++)
            {
                // Bars start at angle 0, on the positive X side, and step by 360°/barCount. Four
                // bars land at 0°, 90°, 180° and 270°. A count of zero skips the loop, so no
                // division by zero happens.
                double angle = 2 * Math.PI * i / barCount;
                double x = centerX + ringRadius * Math.Cos(angle);
                double y = centerY + ringRadius * Math.Sin(angle);
                DrawCircle(view, x, y, barR);
            }

            AddText(view, centerX, -LabelOffset,
                    $"{StringTable.GetStringResource223()}{diameterMm}{StringTable.GetStringResource221()}");
        }

        /// <summary>
        /// The four edges are added as separate detail lines from corner to corner. This needs
        /// x1≠x2 and y1≠y2, because Line.CreateBound rejects zero-length lines.
        /// </summary>
        private void DrawRectangle(ViewDrafting view, double x1, double y1, double x2, double y2)
        {
            XYZ p1 = new XYZ(x1, y1, 0);
            XYZ p2 = new XYZ(x2, y1, 0);
            XYZ p3 = new XYZ(x2, y2, 0);
            XYZ p4 = new XYZ(x1, y2, 0);

            _doc.Create.NewDetailCurve(view, Line.CreateBound(p1, p2));
            _doc.Create.NewDetailCurve(view, Line.CreateBound(p2, p3));
            _doc.Create.NewDetailCurve(view, Line.CreateBound(p3, p4));
            _doc.Create.NewDetailCurve(view, Line.CreateBound(p4, p1));
        }

        /// <summary>
        /// Draws a circle via two half-arcs to represent a round reinforcement bar (outline only).
        /// </summary>
        private void DrawCircle(ViewDrafting view, double x, double y, double r)
        {
            // Radii below 0.001 ft are skipped. This also silently drops circles whose computed
            // radius is zero or negative, such as a cover circle when the cover is at least half
            // the diameter.
            if (r < 0.001) return; // Evita erro de curva zero

            XYZ center = new XYZ(x, y, 0);
            // Dois arcos de 180 graus para formar um círculo completo
            Arc arc1 = Arc.Create(center, r, 0, Math.PI, XYZ.BasisX, XYZ.BasisY);
            // The circle is drawn as two bound 180° arcs that share the centre and radius.
            // Together they close the outline.
            Arc arc2 = Arc.Create(center, r, Math.PI, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY);

            _doc.Create.NewDetailCurve(view, arc1);
            _doc.Create.NewDetailCurve(view, arc2);
        }

        private void AddText(ViewDrafting view, double x, double y, string text)
        {
            // The first TextNoteType is looked up again on each call. Without any text type the
            // label is simply skipped.
            ElementId textTypeId = new FilteredElementCollector(_doc)
                .OfClass(typeof(TextNoteType))
                .FirstElementId();
            if (textTypeId == ElementId.InvalidElementId) return;

            TextNote.Create(_doc, view.Id, new XYZ(x, y, 0), text, textTypeId);
        }

        /// <summary>
        /// Returns the base name when it is free. Otherwise it tries the base name plus a string
        /// resource, a counter from 2 to 999 and another string resource, in that order. If all 998
        /// candidates are taken, the first six characters of a new GUID replace the counter.
        /// </summary>
        private string GetUniqueViewName(string baseName)
        {
            HashSet<string> existing = new FilteredElementCollector(_doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Select(v => v.Name)
                .ToHashSet();

            if (!existing.Contains(baseName)) return baseName;

            // Only names already in the document are compared, so two views created in the same
            // call chain are still told apart, because each one exists before the next lookup.
            for (int i = 2; i < 1000; i++)
            {
                string candidate = $"{baseName}{StringTable.GetStringResource224()}{i}{StringTable.GetStringResource225()}";
                if (!existing.Contains(candidate)) return candidate;
            }

            return baseName + StringTable.GetStringResource224() + Guid.NewGuid().ToString().Substring(0, 6) + StringTable.GetStringResource225();
        }
    }

    /// <summary>
    /// Cria vistas de corte enquadradas na caixa envolvente de um elemento.
    /// </summary>
    public class SectionViewFactory
    {
        private const double MmToFeet = 0.0032808398950131233;

        private readonly Document _doc;

        public SectionViewFactory(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Cria um corte orientado pelo eixo do elemento (pilar, viga ou elemento genérico).
        /// </summary>
        public ViewSection CreateSectionAligned(Element element, string viewName, double offsetMm = 500, bool useElementAxis = true)
        {
            // A null view argument gives the element's model-space bounding box. An element
            // without one yields null.
            BoundingBoxXYZ bbox = element.get_BoundingBox(null);
            if (bbox == null) return null;

            double offset = offsetMm * MmToFeet;
            XYZ min = bbox.Min;
            XYZ max = bbox.Max;
            // The box centre becomes the section origin, and the sizes along the world axes drive
            // the width, height and depth below. The height always spans the full Z size plus the
            // offset on each side.
            XYZ center = (min + max) / 2;
            double sizeX = max.X - min.X;
            double sizeY = max.Y - min.Y;
            double sizeZ = max.Z - min.Z;

            XYZ axis;
            XYZ up = XYZ.BasisZ;
            double halfWidth;
            double halfHeight = sizeZ / 2 + offset;
            double depth;

            if (element is FamilyInstance pointInstance && pointInstance.Location is LocationPoint)
            {
                // Elemento pontual (ex.: pilar)
                axis = XYZ.BasisX;
                // For point-placed instances the axis is fixed to world X, and both width and
                // depth use the larger plan size. Example: a 400×600 footprint with the default
                // 500 offset gives a half-width of 800 and a depth of 1600, in millimetre terms.
                halfWidth = Math.Max(sizeX, sizeY) / 2 + offset;
                depth = Math.Max(sizeX, sizeY) + 2 * offset;
            }
            else if (element is FamilyInstance curveInstance && curveInstance.Location is LocationCurve locationCurve)
            {
                // Elemento linear (ex.: viga)
                Curve curve = locationCurve.Curve;
                // The view direction follows the curve's start-to-end direction, and the depth
                // covers the full curve length plus the offset at each end.
                axis = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
                // Across the line the width uses the smaller plan size, while the depth follows
                // the curve length. This holds only for box sizes measured along the world axes.
                halfWidth = Math.Min(sizeX, sizeY) / 2 + offset;
                depth = curve.Length + 2 * offset;
            }
            else
            {
                // Other elements look along whichever world axis has the larger plan size. Ties go
                // to X.
                axis = sizeX >= sizeY ? XYZ.BasisX : XYZ.BasisY;
                halfWidth = Math.Max(sizeX, sizeY) / 2 + offset;
                depth = Math.Min(sizeX, sizeY) + 2 * offset;
            }

            if (!useElementAxis)
            {
                // Turning the axis 90° in plan and swapping width with depth gives the
                // perpendicular section. The depth becomes twice the old half-width, and the
                // half-width becomes half the old depth.
                axis = new XYZ(-axis.Y, axis.X, axis.Z);
                double previousHalfWidth = halfWidth;
                halfWidth = depth / 2;
                depth = previousHalfWidth * 2;
            }

            // For a horizontal axis, right = axis × Z, and the box's local Z below works out to
            // minus the axis. A vertical axis gives a zero cross product, so world Y is used
            // instead.
            XYZ right = axis.CrossProduct(up).Normalize();
            if (right.IsZeroLength()) right = XYZ.BasisY;

            var sectionBox = new BoundingBoxXYZ();
            Transform transform = Transform.Identity;
            transform.Origin = center;
            transform.BasisX = right;
            transform.BasisY = up;
            transform.BasisZ = right.CrossProduct(up).Normalize();
            sectionBox.Transform = transform;
            // The box is centred on the origin in its own frame, so it reaches half the depth each
            // way along the local Z.
            sectionBox.Min = new XYZ(-halfWidth, -halfHeight, -depth / 2);
            sectionBox.Max = new XYZ(halfWidth, halfHeight, depth / 2);

            ViewFamilyType sectionType = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(x => x.ViewFamily == ViewFamily.Section);
            if (sectionType == null) return null;

            // The section is created only after the box is built. A missing Section view type
            // returns null with no view created.
            ViewSection section = ViewSection.CreateSection(_doc, sectionType.Id, sectionBox);
            try { section.Name = GetUniqueViewName(viewName); } catch { }
            section.DetailLevel = ViewDetailLevel.Fine;
            return section;
        }

        /// <summary>
        /// Cria um corte horizontal olhando de cima para baixo sobre o elemento.
        /// </summary>
        public ViewSection CreateSection(Element element, string viewName, double offsetMm = 500)
        {
            BoundingBoxXYZ bbox = element.get_BoundingBox(null);
            if (bbox == null) return null;

            double offset = offsetMm * MmToFeet;
            XYZ min = bbox.Min;
            XYZ max = bbox.Max;
            XYZ center = (min + max) / 2;
            double sizeX = max.X - min.X;
            double sizeY = max.Y - min.Y;
            double sizeZ = max.Z - min.Z;

            var sectionBox = new BoundingBoxXYZ();
            Transform transform = Transform.Identity;
            transform.Origin = center;
            transform.BasisX = XYZ.BasisX;
            // The local frame keeps world X but flips Y and Z, so the box coordinates below are
            // mirrored in Y and Z relative to the world.
            transform.BasisY = XYZ.BasisY.Negate();
            // Flipping Z gives a view that looks downward; Y is flipped too so that X × Y = Z
            // keeps the frame right-handed.
            transform.BasisZ = XYZ.BasisZ.Negate();
            sectionBox.Transform = transform;

            double halfX = sizeX / 2 + offset;
            double halfY = sizeY / 2 + offset;
            // The box grows by the offset on every side of the element's bounding box, including
            // above and below.
            sectionBox.Min = new XYZ(-halfX, -halfY, -sizeZ / 2 - offset);
            sectionBox.Max = new XYZ(halfX, halfY, sizeZ / 2 + offset);

            ViewFamilyType sectionType = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(x => x.ViewFamily == ViewFamily.Section);
            if (sectionType == null) return null;

            ViewSection section = ViewSection.CreateSection(_doc, sectionType.Id, sectionBox);
            try { section.Name = GetUniqueViewName(viewName); } catch { }
            section.DetailLevel = ViewDetailLevel.Fine;
            return section;
        }

        /// <summary>
        /// Matches DraftingViewFactory.GetUniqueViewName step for step, so names made by either
        /// factory follow the same pattern.
        /// </summary>
        private string GetUniqueViewName(string baseName)
        {
            HashSet<string> existing = new FilteredElementCollector(_doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Select(v => v.Name)
                .ToHashSet();

            if (!existing.Contains(baseName)) return baseName;

            for (int i = 2; i < 1000; i++)
            {
                string candidate = $"{baseName}{StringTable.GetStringResource224()}{i}{StringTable.GetStringResource225()}";
                if (!existing.Contains(candidate)) return candidate;
            }

            return baseName + StringTable.GetStringResource224() + Guid.NewGuid().ToString().Substring(0, 6) + StringTable.GetStringResource225();
        }
    }
}
