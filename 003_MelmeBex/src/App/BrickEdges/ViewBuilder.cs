/*
 * Creates the proposed views inside a Revit document from a plan object. CreateView sends each
 * proposal to a plan, elevation, section or 3D builder, then gives the result a unique name, a
 * description, a sub-discipline, a scale, a discipline and a template. Geometry comes from the
 * plan's building box, whose metre values are converted to feet before they reach the API. Each
 * builder fits a crop or section box around that box plus a margin. The first floor plan built
 * here is kept to host elevation markers, so plans should be created before elevations; otherwise
 * elevations fall back to any floor plan already in the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Resources;
using ContractDocuments;
using MelmeBex.Models.ViewTemplates;

namespace App.BrickEdges
{
    /// <summary>
    /// Crea en el documento las vistas propuestas: plantas por nivel, alzados, cortes y la vista 3D.
    /// </summary>
    internal sealed class ViewBuilder
    {
        private readonly Document _doc;
        private readonly PlanDelJuego _plan;
        /// <summary>
        /// Names of every non-template view, compared case-insensitively, used to keep each new
        /// view name unique.
        /// </summary>
        private readonly HashSet<string> _nombres;
        /// <summary>
        /// First floor plan created by this builder; CreateElevation uses it as the plan the
        /// elevation markers belong to.
        /// </summary>
        private ViewPlan _plantaBase;
        internal ViewBuilder(Document doc, PlanDelJuego plan)
        {
            _doc = doc;
            _plan = plan;
            // Filled once at construction; afterwards only names added through CreateView are
            // tracked.
            _nombres = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate).Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
        }

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly List<ElementId> _auxiliares = new List<ElementId>();
        internal List<ElementId> Auxiliares { get { return _auxiliares; } }

        /// <summary>
        /// Builds an ElementId from a stored numeric id through the int constructor.
        /// </summary>
        internal static ElementId ToElementId(Document doc, long id) { return new ElementId((int)id); }

        /// <summary>
        /// Scans all view family types once and returns the first type of the family that matches
        /// the requested kind, or null when the document has none. Structural plans fall back to a
        /// floor plan type, and any other kind gets a floor plan type.
        /// </summary>
        internal static ViewFamilyType FindViewFamilyType(Document doc, FamilyKind fam)
        {
            var tipos = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().ToList();
            switch (fam)
            {
                case FamilyKind.PlantaEstructural: return FirstOfFamily(ViewFamily.StructuralPlan, ref tipos) ?? FirstOfFamily(ViewFamily.FloorPlan, ref tipos);
                case FamilyKind.CieloRaso: return FirstOfFamily(ViewFamily.CeilingPlan, ref tipos);
                case FamilyKind.Corte: return FirstOfFamily(ViewFamily.Section, ref tipos);
                // Types whose name does not contain the table string get key 0 and sort first.
                // OrderBy is stable, so document order holds within each group.
                case FamilyKind.Elevacion: return tipos.Where(t => t.ViewFamily == ViewFamily.Elevation).OrderBy(t =>
                    t.Name.IndexOf(StringTable.GetString7826(), StringComparison.OrdinalIgnoreCase) < 0 ? 0 : 1).FirstOrDefault();
                case FamilyKind.Vista3D: return FirstOfFamily(ViewFamily.ThreeDimensional, ref tipos);
                default: return FirstOfFamily(ViewFamily.FloorPlan, ref tipos);
            }
        }

        /// <summary>
        /// Builds one view and returns it, or null when its builder cannot create it (missing
        /// level, type, box or floor plan); in that case nothing is named or set. It must run
        /// inside an open transaction, because every builder creates elements.
        /// </summary>
        internal View CreateView(VistaPropuesta p, View plantilla)
        {
            ViewTemplate def = p.Definicion;
            View vista;
            // Plans are chosen by the definition flag. For other views, the four elevation and two
            // section values are matched explicitly, and any other special value gives the 3D
            // view.
            if (def.EsPlanta) vista = this.CreatePlan(p, def); else
            {
                VistaEspecial especial = p.Especial;
                if (especial == VistaEspecial.ElevacionNorte || especial == VistaEspecial.ElevacionSur ||
                    especial == VistaEspecial.ElevacionEste || especial == VistaEspecial.ElevacionOeste)
                    vista = CreateElevation(p, def);
                else if (especial == VistaEspecial.CorteLongitudinal || especial == VistaEspecial.CorteTransversal)
                    vista = CreateSection(p, def);
                else vista = Create3DView(p, def);
            }
            if (vista == null) return null;
            // Adding the chosen name at once stops later views in this run from taking it.
            vista.Name = NombresDelJuego.UnicoEntre(p.Nombre, _nombres);
            _nombres.Add(vista.Name);
            SetStringParameter(vista, BuiltInParameter.VIEW_DESCRIPTION, p.Titulo);
            SetSubdiscipline(vista, def.Subdisciplina);
            // Scale is written only when it differs, and never on 3D views. A failure is logged
            // and the view keeps its default scale.
            try { if (vista.Scale != def.Escala && vista.ViewType != ViewType.ThreeD) vista.Scale = def.Escala; }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString486(), ex); }
            Parameter parD = vista.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE);
            // The discipline is stored as the integer value of the definition's enum, and is
            // skipped when the parameter is missing or read-only.
            if (parD != null && !parD.IsReadOnly) parD.Set((int)def.Especialidad);
            // The template is applied last and only when the API accepts it for this view;
            // otherwise the view stays without a template.
            if (plantilla != null && vista.IsValidViewTemplate(plantilla.Id)) vista.ViewTemplateId = plantilla.Id;
            return vista;
        }

        private View CreatePlan(VistaPropuesta p, ViewTemplate def)
        {
            // A plan needs a level: a missing level id, or an id that does not resolve to a Level,
            // gives null.
            if (!p.NivelId.HasValue) return null;
            Level nivel = _doc.GetElement(ToElementId(_doc, p.NivelId.Value)) as Level; ViewFamilyType fam = FindViewFamilyType(_doc, def.Familia);
            if (nivel == null || fam == null) return null;
            ViewPlan planta = ViewPlan.Create(_doc, fam.Id, nivel.Id);
            // Only the first true floor plan becomes the marker host; structural and ceiling plans
            // are never used.
            if (_plantaBase == null && planta.ViewType == ViewType.FloorPlan) _plantaBase = planta;
            Parameter parAssoc = planta.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_BOTTOM_ID);
            // Setting the bottom underlay to the invalid id leaves the plan with no underlay.
            if (parAssoc != null && !parAssoc.IsReadOnly) parAssoc.Set(ElementId.InvalidElementId);
            // The stored range is applied only when present and marked coherent; otherwise the
            // plan keeps the range of its type.
            RangoPlano? ro = p.Rango; bool rangoOk = ro.HasValue && ro.Value.EsCoherente;
            if (rangoOk)
            {
                try
                {
                    RangoPlano r = ro.Value;
                    PlanViewRange rango = planta.GetViewRange();
                    // All four planes are tied to the plan's own level, so the offsets below are
                    // measured from it. For example, a cut of 1.2 m becomes an offset of about
                    // 3.94 ft.
                    foreach (PlanViewPlane pl in new[] { PlanViewPlane.TopClipPlane, PlanViewPlane.CutPlane, PlanViewPlane.BottomClipPlane, PlanViewPlane.ViewDepthPlane })
                        rango.SetLevelId(pl, nivel.Id);
                    rango.SetOffset(PlanViewPlane.TopClipPlane, UnitConversion2.ToFeet(r.Arriba));
                    rango.SetOffset(PlanViewPlane.CutPlane, UnitConversion2.ToFeet(r.Corte));
                    rango.SetOffset(PlanViewPlane.BottomClipPlane, UnitConversion2.ToFeet(r.Abajo));
                    rango.SetOffset(PlanViewPlane.ViewDepthPlane, UnitConversion2.ToFeet(r.Profundidad));
                    planta.SetViewRange(rango);
                }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString487() + p.Nombre, ex); }
            }
            this.FitPlanCrop(planta); return planta;
        }

        /// <summary>
        /// Sets the crop to the building box grown by the margin. Both corners are mapped into the
        /// crop's local frame, and min and max are taken per axis because the transform may flip
        /// directions; the crop's Z limits are kept. For example, a box from 0 to 20 by 0 to 12
        /// gives a crop from -2 to 22 by -2 to 14 before conversion. It returns at once when there
        /// is no box.
        /// </summary>
        private void FitPlanCrop(View vista)
        {
            CajaEdificio caja = _plan.Caja; if (caja == null) return;
            try
            {
                BoundingBoxXYZ crop = vista.CropBox; Transform inv = crop.Transform.Inverse;
                XYZ c1 = inv.OfPoint(new XYZ(UnitConversion2.ToFeet((caja.MinX - CropMargin())), UnitConversion2.ToFeet((caja.MinY - CropMargin())), 0));
                XYZ c2 = inv.OfPoint(new XYZ(UnitConversion2.ToFeet((caja.MaxX + CropMargin())), UnitConversion2.ToFeet((caja.MaxY + CropMargin())), 0));
                crop.Min = new XYZ(Math.Min(c1.X, c2.X), Math.Min(c1.Y, c2.Y), crop.Min.Z);
                crop.Max = new XYZ(Math.Max(c1.X, c2.X), Math.Max(c1.Y, c2.Y), crop.Max.Z);
                vista.CropBox = crop; vista.CropBoxActive = true; vista.CropBoxVisible = false;
                Parameter parFarDist = vista.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING);
                // Any failure during the fit is logged and the view is still returned.
                if (parFarDist != null && !parFarDist.IsReadOnly) parFarDist.Set(0);
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString488(), ex); }
        }

        /// <summary>
        /// Margin added on each side for plan crops, elevation crops, section width and section
        /// depth.
        /// </summary>
        private static double CropMargin() { return 2.0; }

        /// <summary>
        /// Bottom of elevation and section crops: one unit below the lowest storey base, counting
        /// only storeys whose type is not the default, or one unit below the box bottom when none
        /// qualify. For example, a lowest base of 0.0 gives -1.0.
        /// </summary>
        private double ElevationBaseZ()
        {
            var primerPiso = _plan.Pisos.Where(p => p.Tipo != default).OrderBy(p => p.Base).FirstOrDefault();
            return (primerPiso?.Base ?? _plan.Caja.MinZ) - 1.0;
        }

        private View CreateElevation(VistaPropuesta p, ViewTemplate def)
        {
            CajaEdificio caja = _plan.Caja; ViewFamilyType fam = FindViewFamilyType(_doc, FamilyKind.Elevacion);
            // An elevation needs a plan to host its marker; without a base plan from this run, the
            // first non-template floor plan in the document is used.
            ViewPlan planta = _plantaBase ?? new FilteredElementCollector(_doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan);
            if (caja == null || fam == null || planta == null) return null;
            // The marker sits 4 units outside the box face, centred on the other axis. For
            // example, with MaxY 12 the north marker is placed at Y 16.
            double separacion = 4.0;
            XYZ punto;
            int indice;
            // Each side pairs its marker point with a fixed slot index (north 3, south 1, east 0,
            // west 2), and the switch keeps the two together.
            switch (p.Especial)
            {
                case VistaEspecial.ElevacionNorte:
                    punto = new XYZ(caja.CentroX, caja.MaxY + separacion, 0);
                    indice = 3;
                    break;
                case VistaEspecial.ElevacionSur:
                    punto = new XYZ(caja.CentroX, caja.MinY - separacion, 0);
                    indice = 1;
                    break;
                case VistaEspecial.ElevacionEste:
                    punto = new XYZ(caja.MaxX + separacion, caja.CentroY, 0);
                    indice = 0;
                    break;
                // Any other special value, including west, places the marker on the west side.
                default:
                    punto = new XYZ(caja.MinX - separacion, caja.CentroY, 0);
                    indice = 2;
                    break;
            }
            ElevationMarker marcador = ElevationMarker.CreateElevationMarker(_doc, fam.Id,
                new XYZ(UnitConversion2.ToFeet(punto.X), UnitConversion2.ToFeet(punto.Y), 0), def.Escala);
            // The marker id is recorded before the elevation is made, so it is kept even if a
            // later step throws.
            Auxiliares.Add(marcador.Id);
            ViewSection alzado = marcador.CreateElevation(_doc, planta.Id, indice);
            // The crop runs vertically from the elevation base to one unit above the box top.
            this.FitElevationCrop(alzado, caja, ElevationBaseZ(), caja.MaxZ + 1.0);
            return alzado;
        }

        /// <summary>
        /// Corte por la escalera más alta (o por el centro del edificio si no hay escaleras).
        /// </summary>
        private View CreateSection(VistaPropuesta p, ViewTemplate def)
        {
            CajaEdificio caja = _plan.Caja; ViewFamilyType fam = FindViewFamilyType(_doc, FamilyKind.Corte);
            if (caja == null || fam == null) return null;
            // The long axis is X when width is at least depth. The flag is flipped for transverse
            // sections, so it tells whether the cut line runs along X. For example, width 30 and
            // depth 12 give ejeX true, and a transverse section then gets longitudinal false.
            bool ejeX = caja.Ancho >= caja.Fondo;
            bool longitudinal = p.Especial == VistaEspecial.CorteLongitudinal ? ejeX : !ejeX;
            // The stair centre is in metres like the box; without a stair, the box centre is used
            // instead.
            XYZ escalera = FindStairCenter();
            double cx = escalera?.X ?? caja.CentroX;
            double cy = escalera?.Y ?? caja.CentroY;
            double cota = ElevationBaseZ(), top = caja.MaxZ + 1.0;
            // The origin lies on the cut line through the stair. A cut along X keeps the box
            // centre X and the stair Y; a cut across X uses the stair X and the box centre Y.
            XYZ origen = longitudinal ? new XYZ(UnitConversion2.ToFeet(caja.CentroX), UnitConversion2.ToFeet(cy), 0)
                                      : new XYZ(UnitConversion2.ToFeet(cx), UnitConversion2.ToFeet(caja.CentroY), 0);
            // Half the crop width is half the extent along the cut plus the margin; for example,
            // width 30 gives 17.
            double halfAncho = (longitudinal ? caja.Ancho : caja.Fondo) / 2.0 + CropMargin();
            double prof = longitudinal ? (caja.MaxY - cy) : (caja.MaxX - cx);
            double profAtras = longitudinal ? (cy - caja.MinY) : (cx - caja.MinX);
            // For example, with Y from 0 to 12 and the stair at 4, prof is 8 and profAtras is 4,
            // so the positive side is deeper and farOff is 8 + 2 = 10.
            bool haciaElPositivo = prof >= profAtras;
            // BasisZ is right × up. So right −X gives +Y, +X gives −Y, +Y gives +X, and −Y gives
            // −X. The view looks along −BasisZ, so the box depth, running from 0 back to minus the
            // far offset, points toward the deeper side.
            XYZ vistaDir = longitudinal ? (haciaElPositivo ? XYZ.BasisX : XYZ.BasisX.Negate())
                                        : (haciaElPositivo ? XYZ.BasisY.Negate() : XYZ.BasisY);
            double farOff = (haciaElPositivo ? prof : profAtras) + CropMargin();
            Transform t = Transform.Identity;
            // Up is always world Z, so the section is vertical and the three axes form an
            // orthonormal right-handed frame.
            t.Origin = origen; t.BasisX = vistaDir; t.BasisY = XYZ.BasisZ; t.BasisZ = vistaDir.CrossProduct(XYZ.BasisZ);
            // Box values are local to t: X runs across the cut, Y is the height from the crop base
            // to one unit above the top, and Z is the depth, at least 1.
            var bb = new BoundingBoxXYZ
            {
                Transform = t,
                Min = new XYZ(-UnitConversion2.ToFeet(halfAncho), UnitConversion2.ToFeet(cota), -UnitConversion2.ToFeet(Math.Max(1, farOff))),
                Max = new XYZ(UnitConversion2.ToFeet(halfAncho), UnitConversion2.ToFeet(top), 0)
            };
            var seccion = ViewSection.CreateSection(_doc, fam.Id, bb);
            // A crop failure is logged and the section is still returned.
            try { seccion.CropBoxActive = true; seccion.CropBoxVisible = false; } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString489(), ex); }
            return seccion;
        }

        /// <summary>
        /// Centro en planta (en metros) de la escalera más alta del documento, o null si no hay
        /// ninguna de al menos un metro de altura.
        /// </summary>
        private XYZ FindStairCenter()
        {
            Element escalera = null;
            double best = 0;
            // Keeps the stair with the tallest bounding box. Only a strictly greater height
            // replaces the current one, so ties keep the first found, and elements without a box
            // are skipped.
            foreach (Element e in PlanBuilder.CollectElementsByCategory(_doc, BuiltInCategory.OST_Stairs))
            {
                BoundingBoxXYZ b = e.get_BoundingBox(null);
                if (b == null) continue;
                double height = b.Max.Z - b.Min.Z;
                if (height <= best) continue;
                best = height;
                escalera = e;
            }
            // Heights are in feet, so the one-metre limit is converted before the comparison, and
            // the centre is converted back to metres to match the building box.
            if (escalera == null || best < UnitConversion2.ToFeet(1.0)) return null;
            BoundingBoxXYZ caja = escalera.get_BoundingBox(null);
            return new XYZ(
                UnitConversion2.ToMeters((caja.Min.X + caja.Max.X) / 2.0),
                UnitConversion2.ToMeters((caja.Min.Y + caja.Max.Y) / 2.0), 0);
        }

        /// <summary>
        /// Sizes an elevation crop from the four corners of the margin-grown box in the crop's
        /// local frame. The local X extremes give the width, and the largest −Z gives the depth
        /// needed to reach the far side, never below zero. For example, a corner 18 ft behind the
        /// view plane has local Z −18, so the depth becomes 18.
        /// </summary>
        private void FitElevationCrop(View vista, CajaEdificio caja, double cota, double top)
        {
            try
            {
                BoundingBoxXYZ crop = vista.CropBox;
                Transform inv = crop.Transform.Inverse;
                double cajaMinX = double.MaxValue, cajaMaxX = double.MinValue;
                double minRequiredY = 0.0;
                foreach (double x in new[] { caja.MinX - CropMargin(), caja.MaxX + CropMargin() })
                    foreach (double y in new[] { caja.MinY - CropMargin(), caja.MaxY + CropMargin() })
                    {
                        XYZ local = inv.OfPoint(new XYZ(UnitConversion2.ToFeet(x), UnitConversion2.ToFeet(y), 0));
                        cajaMinX = Math.Min(cajaMinX, local.X);
                        cajaMaxX = Math.Max(cajaMaxX, local.X);
                        minRequiredY = Math.Max(minRequiredY, -local.Z);
                    }
                // The local Y of these two heights sets the crop's bottom and top, ordered with
                // min and max.
                XYZ alphaMin = inv.OfPoint(new XYZ(0, 0, UnitConversion2.ToFeet(cota)));
                XYZ alphaMax = inv.OfPoint(new XYZ(0, 0, UnitConversion2.ToFeet(top)));
                crop.Min = new XYZ(cajaMinX, Math.Min(alphaMin.Y, alphaMax.Y), -minRequiredY);
                crop.Max = new XYZ(cajaMaxX, Math.Max(alphaMin.Y, alphaMax.Y), 0);
                vista.CropBox = crop; vista.CropBoxActive = true; vista.CropBoxVisible = false;
                Parameter parProfMax = vista.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR);
                // The far offset gets the same depth as the crop, so clipping reaches the
                // building's far side.
                if (parProfMax != null && !parProfMax.IsReadOnly) parProfMax.Set(minRequiredY);
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString490(), ex); }
        }

        /// <summary>
        /// Vista 3D isométrica del edificio, mirando desde el sureste, con la caja de sección
        /// ajustada al edificio.
        /// </summary>
        private View Create3DView(VistaPropuesta p, ViewTemplate def)
        {
            CajaEdificio caja = _plan.Caja; ViewFamilyType fam = FindViewFamilyType(_doc, FamilyKind.Vista3D);
            if (caja == null || fam == null) return null;
            View3D vista = View3D.CreateIsometric(_doc, fam.Id);
            XYZ target = new XYZ(UnitConversion2.ToFeet(caja.CentroX), UnitConversion2.ToFeet(caja.CentroY),
                                     UnitConversion2.ToFeet((caja.MinZ + caja.MaxZ) / 2.0));
            // The eye sits along (1, −1, 0.8) from the box centre, at twice the larger plan extent
            // plus 10. For example, extents of 30 by 12 put it 70 m away.
            XYZ eye = target + new XYZ(1, -1, 0.8).Normalize() * UnitConversion2.ToFeet(Math.Max(caja.Ancho, caja.Fondo) * 2 + 10);
            XYZ dir = (target - eye).Normalize();
            // World Z with its component along dir removed is perpendicular to dir, and it is
            // passed as the up direction of the orientation.
            XYZ right = (XYZ.BasisZ - dir * dir.DotProduct(XYZ.BasisZ)).Normalize();
            // A rejected orientation is logged and the view keeps its default isometric
            // orientation.
            try { vista.SetOrientation(new ViewOrientation3D(eye, right, dir)); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString491(), ex); }
            try
            {
                // The section box is the building box grown 1 unit in plan and 0.5 vertically. A
                // failure is logged and the view is still returned.
                vista.IsSectionBoxActive = true;
                BoundingBoxXYZ box = new BoundingBoxXYZ();
                box.Min = new XYZ(UnitConversion2.ToFeet(caja.MinX - 1.0),
                                  UnitConversion2.ToFeet(caja.MinY - 1.0),
                                  UnitConversion2.ToFeet(caja.MinZ - 0.5));
                box.Max = new XYZ(UnitConversion2.ToFeet(caja.MaxX + 1.0),
                                  UnitConversion2.ToFeet(caja.MaxY + 1.0),
                                  UnitConversion2.ToFeet(caja.MaxZ + 0.5));
                vista.SetSectionBox(box);
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString492(), ex); }
            return vista;
        }

        /// <summary>
        /// Writes only to an existing, writable text parameter; any failure is logged so view
        /// creation goes on.
        /// </summary>
        private static void SetStringParameter(View v, BuiltInParameter bip, string val)
        {
            try
            {
                Parameter p = v.get_Parameter(bip);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String) p.Set(val);
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString493(), ex); }
        }

        /// <summary>
        /// Tries four candidate names in order and stops at the first writable text parameter, even
        /// when it already holds a value, which is then left as is. Blank input returns at once,
        /// and an exception on one name is logged before the next name is tried.
        /// </summary>
        private static void SetSubdiscipline(View v, string subdisciplina)
        {
            if (string.IsNullOrWhiteSpace(subdisciplina)) return;
            string[] nombres = { StringTable.GetString494(), StringTable.GetString495(), StringTable.GetString496(), StringTable.GetString497() };
            foreach (string nombre in nombres)
            {
                try
                {
                    Parameter p = v.LookupParameter(nombre);
                    if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) continue;
                    if (string.IsNullOrWhiteSpace(p.AsString())) p.Set(subdisciplina);
                    return;
                }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString498(), ex); }
            }
        }

        /// <summary>
        /// Returns the first type of the family in list order, or null.
        /// </summary>
        private static ViewFamilyType FirstOfFamily(ViewFamily f, ref System.Collections.Generic.List<ViewFamilyType> tipos)
        {
            return tipos.FirstOrDefault(t => t.ViewFamily == f);
        }
    }

    /// <summary>
    /// Holds per-discipline counts of elements and presets, with a list of category names.
    /// </summary>
    public sealed class DisciplineStats
    {
        public MelmeBex.Models.ViewTemplates.TemplateDiscipline Discipline { get; set; }
        public int ElementCount { get; set; }
        public int PresetCount { get; set; }

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.Collections.Generic.List<string> _topCategories = new System.Collections.Generic.List<string>();
        /// <summary>
        /// The list starts empty; the setter replaces it rather than copying into it.
        /// </summary>
        public System.Collections.Generic.List<string> TopCategories { get { return _topCategories; } set { _topCategories = value; } }
    }
}
