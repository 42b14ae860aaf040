/*
 * Recreates view templates from the package and assigns them to the imported views, then rebuilds
 * each view's annotations. CrearPlantillas reuses an existing template of the same name or derives
 * one from an already imported view of the same kind, names it through Nombrar, and fills it
 * through Propiedades. Propiedades also uses Caja and Transformacion to rebuild crop boxes.
 * CrearAnotaciones sends each annotation to a builder by its Clase. Every template and every
 * annotation runs in its own SubTransaction, so one failure is rolled back without touching the
 * others. All of this relies on the _vistas and _creados maps already holding the imported views
 * and elements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Diagnostics2;

namespace MelmeBex.Commands.PuenteVersiones
{
    /// <summary>Recrea un PaqueteModelo en un documento Revit: tipos →
    /// niveles/ejes → captura → proyecto. Mapas id-paquete → elemento.</summary>
    internal sealed partial class PuenteImportador
    {
        private void CrearPlantillas()
        {
            // With no templates the method returns before the summary line, so nothing is reported
            // and no views are assigned.
            if (package.Plantillas.Count == 0) return;
            // Existing templates are grouped by name ignoring case, and only the first id of each
            // name is kept, so duplicate names in the document cannot break ToDictionary.
            var existentes = new FilteredElementCollector(_doc).OfClass(typeof(View))
                .Cast<View>().Where(x => x.IsTemplate)
                .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            // Maps the package template name to the template actually used; the assignment loop
            // below reads it, so templates that were rolled back are never assigned.
            var nombradas = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
            int n = 0;
            foreach (VistaDto p in package.Plantillas)
            {
                using (var sub = new SubTransaction(_doc))
                {
                    sub.Start();
                    try
                    {
                        View nueva = null;
                        // A template with the same name already in the document is reused, and its
                        // properties are still overwritten by Propiedades below.
                        if (existentes.TryGetValue(p.Nombre, out ElementId same))
                            nueva = _doc.GetElement(same) as View;
                        if (nueva == null)
                        {
                            // Crear desde la primera vista del paquete con el mismo tipo.
                            View src = package.Vistas.Where(x => x.Tipo == p.Tipo && _vistas.ContainsKey(x.Id))
                                .Select(x => _doc.GetElement(_vistas[x.Id]) as View)
                                .FirstOrDefault(x => x != null);
                            // A template can only be derived from an imported view of the same
                            // Tipo; without one the subtransaction is discarded and the template
                            // is skipped without being counted or reported.
                            if (src == null) { sub.RollBack(); continue; }   // sin vista que la ancle
                            nueva = src.CreateViewTemplate();
                            Nombrar(nueva, p.Nombre);
                        }
                        Propiedades(nueva, p);
                        if (p.NoControlados != null)
                        {
                            try
                            {
                                // Only negative ids from the package are passed on; the rest are
                                // dropped. A failure here is only logged and the template is kept.
                                nueva.SetNonControlledTemplateParameterIds(p.NoControlados
                                    .Where(i => i < 0).Select(i => ElementIdConverter.ToElementId(i)).ToList());
                            }
                            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Puente.PlantillaControl", ex); }
                        }
                        // Written after every setting succeeded, so the template is only counted
                        // and mapped once everything above it has worked.
                        nombradas[p.Nombre] = nueva.Id;
                        n++;
                        sub.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Rolling back undoes the template's creation and naming, so a half-built
                        // template never stays in the document.
                        sub.RollBack();
                        result.Detalle.Add("Plantilla de vista " + p.Nombre + ": " + ex.Message);
                    }
                }
            }
            // Asignar las plantillas a las vistas importadas.
            int asign = 0;
            foreach (VistaDto v in package.Vistas.Where(x => x.Plantilla != null))
            {
                // Views that were not imported, or whose template failed, are skipped without
                // being counted.
                if (!_vistas.TryGetValue(v.Id, out ElementId vid) ||
                    !nombradas.TryGetValue(v.Plantilla, out ElementId pid)) continue;
                try
                {
                    // IsValidViewTemplate guards the assignment, so a template of an unsuitable
                    // view kind leaves the view unchanged instead of throwing.
                    if (_doc.GetElement(vid) is View w && w.IsValidViewTemplate(pid))
                    {
                        w.ViewTemplateId = pid;
                        asign++;
                    }
                }
                catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Puente.AsignarPlantilla", ex); }
            }
            // For example, with 5 package templates, 4 created and 3 views assigned, this reports
            // "4 de 5, asignadas a 3 vistas".
            result.Detalle.Add(string.Format("Plantillas de vista: {0} de {1}, asignadas a {2} vistas.",
                n, package.Plantillas.Count, asign));
        }

        /// <summary>
        /// Copies the stored view settings onto a view or template. Each setting goes through
        /// RunSafely under its own label, so one rejected value is kept apart from the next.
        /// </summary>
        private void Propiedades(View nueva, VistaDto v)
        {
            RunSafely("Escala", () => nueva.Scale = v.Escala);
            RunSafely("Detalle", () => nueva.DetailLevel = (ViewDetailLevel)v.Detalle);
            RunSafely("Estilo", () => nueva.DisplayStyle = (DisplayStyle)v.Estilo);
            // Sections and perspective 3D views never get a crop box from here; every other view
            // does when all three stored crop arrays exist.
            bool cortable = !(nueva is ViewSection)
                            && !(nueva is View3D c3 && c3.IsPerspective);
            if (cortable && v.CajaMin != null && v.CajaMax != null && v.CajaTransformacion != null)
            {
                RunSafely("Recorte", () =>
                {
                    // NO recortar si coincide con el contenido: un recorte explícito enorme
                    // deja la vista ilegible‑pixelada, mientras que sin él ajusta a los modelos.
                    BoundingBoxXYZ alcance = (nueva as Autodesk.Revit.DB.View)?.CropBox;
                    // Stored corners may be in either order, so Min and Max are taken per axis.
                    // For example, a current crop X min of 0.2 against stored X values 0 and 10
                    // differs by 0.2 < 0.5, which counts as a match on that side. Only X and Z are
                    // compared.
                    if (alcance != null)
                    {
                        double[] cm = v.CajaMin, cX = v.CajaMax;
                        bool coincide =
                            Math.Abs(alcance.Min.X - Math.Min(cm[0], cX[0])) < 0.5 &&
                            Math.Abs(alcance.Min.Z - Math.Min(cm[2], cX[2])) < 0.5 &&
                            Math.Abs(alcance.Max.X - Math.Max(cm[0], cX[0])) < 0.5 &&
                            Math.Abs(alcance.Max.Z - Math.Max(cm[2], cX[2])) < 0.5;
                        if (coincide) return;     // recorte por defecto (alcance de mapa)

                        // Expandir un poco: nada colgado del borde se corta en sombra.
                        const double margen = 3.0;          // pies
                        // t[3..5] is BasisX (see Transformacion), so farX is the stored diagonal
                        // projected onto that axis. For example, BasisX (1,0,0) with min X 2 and
                        // max X 12 gives farX 10, and 20 is passed; the value never falls below
                        // 0.5.
                        double[] t = v.CajaTransformacion;
                        double farX = t[3] * (cX[0] - cm[0]) + t[4] * (cX[1] - cm[1])
                                    + t[5] * (cX[2] - cm[2]);
                        GraficosVista.Recortar(nueva,
                            new[] { cm[0] - margen, cm[1], cm[2] - margen },
                            new[] { cX[0] + margen, cX[1], cX[2] + margen }, t,
                            Math.Max(farX * 2.0, 0.5));
                        return;
                    }
                    // Reached only when the view has no current crop box; the stored box is then
                    // applied unchanged, without margin.
                    nueva.CropBox = Caja(v.CajaMin, v.CajaMax, v.CajaTransformacion);
                });
            }
            RunSafely("RecorteVisible", () => nueva.CropBoxVisible = v.RecorteVisible);
            if (nueva is ViewPlan vp && v.Rango != null)
            {
                RunSafely("Rango", () =>
                {
                    var d = vp.GetViewRange();
                    // Each stored triple is {plane, level id, offset} (PuenteDocumentacion.Vista);
                    // a negative level id leaves that plane's level as it is, otherwise the level
                    // is looked up among the created elements.
                    foreach (double[] r in v.Rango.Where(r => r != null && r.Length >= 3))
                    {
                        var plano = (PlanViewPlane)(int)r[0];
                        if (r[1] >= 0 && _creados.TryGetValue((long)r[1], out ElementId nivel)) d.SetLevelId(plano, nivel);
                        d.SetOffset(plano, r[2]);
                    }
                    // The edited range only takes effect when it is written back with
                    // SetViewRange.
                    vp.SetViewRange(d);
                });
            }
            foreach (int cat in v.CategoriasOcultas)
            {
                // The inner catch swallows the error, so a category this document does not accept
                // is skipped silently.
                RunSafely("Categoria", () => { try { nueva.SetCategoryHidden(new ElementId(cat), true); } catch { } });
            }
            // Graphics and filters are applied before the parameters below, matching the order
            // noted here.
            PuenteVisibilidad.AplicarGraficos(_doc, nueva, v, _filtrosVista, Relleno);      // graphics y filtros en orden
            // Parameters with these ids, and those stored as doubles ("D", StorageType 2), are
            // left out of the generic parameter copy.
            var excluir = new HashSet<int> { -1005112, -1005176, -1005151, -1005152 };
            _param.Aplicar(nueva, v.Parametros.Where(p => p.StorageCode != "D" && !excluir.Contains(p.BuiltInId ?? 0)).ToList(), "vista:" + v.Id);
        }

        private static BoundingBoxXYZ Caja(double[] min, double[] max, double[] t)
        {
            // Corners are used as stored and only the transform comes from the 12-number array, so
            // the box is expressed in the view's own coordinates.
            return new BoundingBoxXYZ
            {
                Min = PuenteGeometria.ToXyz(min)!,
                Max = PuenteGeometria.ToXyz(max)!,
                Transform = Transformacion(t)
            };
        }

        /// <summary>Recorte espejado en X y Z: en una sección Revit mira hacia −dirección,
        /// así que lo visible queda simétrico respecto al plano de corte.</summary>
        private static BoundingBoxXYZ CajaSeccion(double[] min, double[] max, double[] t)
        {
            // Sección: cropBox.Transform es el del PLANO SECANTE y el alcance va
            // espejado en X y Z.
            Transform tr = Transformacion(t);
            // BasisX and BasisZ are negated and Y is kept, and the box is mirrored to match. For
            // example, min (1,0,2) and max (4,3,5) become Min (-4,0,-5) and Max (-1,3,-2), so Min
            // stays below Max on every axis.
            Transform flip = Transform.Identity;
            flip.Origin = tr.Origin;
            flip.BasisX = tr.BasisX.Negate();
            flip.BasisY = tr.BasisY;
            flip.BasisZ = tr.BasisZ.Negate();
            return new BoundingBoxXYZ
            {
                Min = new XYZ(-max[0], min[1], -max[2]),
                Max = new XYZ(-min[0], max[1], -min[2]),
                Transform = flip
            };
        }

        private static Transform Transformacion(double[] t)
        {
            // Expects at least 12 values: origin at 0..2, then BasisX, BasisY and BasisZ in
            // threes. A shorter array throws IndexOutOfRangeException.
            var tr = Transform.Identity;
            tr.Origin = new XYZ(t[0], t[1], t[2]);
            tr.BasisX = new XYZ(t[3], t[4], t[5]);
            tr.BasisY = new XYZ(t[6], t[7], t[8]);
            tr.BasisZ = new XYZ(t[9], t[10], t[11]);
            return tr;
        }

        /// <summary>
        /// Tries up to three names in turn and logs every failure instead of throwing, so the
        /// caller always continues even if the element keeps its default name.
        /// </summary>
        private void Nombrar(Element e, string nombre)
        {
            // Si ya existe uno con ese nombre (la plantilla por defecto, p. ej. "Planos de
            // referencia"), el nuevo no puede recibirlo: se renombra el existente y se
            // reintenta; si tampoco es posible, se usa el sufijo " (2)".
            try { e.Name = nombre; return; }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Puente.Nombre", ex); }

            // Only elements of the same runtime class are searched, and the comparison is
            // case-sensitive.
            Element conflicto = new FilteredElementCollector(_doc).OfClass(e.GetType())
                .Cast<Element>().FirstOrDefault(x => x.Id != e.Id && x.Name == nombre);
            if (conflicto != null)
            {
                try
                {
                    // For example, with an existing "Planta" in the way, that one becomes "Planta
                    // (plantilla)" and the new element takes "Planta"; if either rename throws,
                    // the fallback below names the new one "Planta (2)".
                    conflicto.Name = nombre + " (plantilla)";
                    e.Name = nombre;
                    return;
                }
                catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Puente.Renombrar", ex); }
            }
            try { e.Name = nombre + " (2)"; } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Puente.Nombre2", ex); }
        }

        // ---------------- Anotaciones del maquetado ----------------

        private void CrearAnotaciones()
        {
            // Estilos de línea por subcategoría.
            var estilos = new Dictionary<string, GraphicsStyle>(StringComparer.OrdinalIgnoreCase);
            // Line styles are indexed by subcategory name, ignoring case; the first style for a
            // name wins, and subcategories without a projection style are left out.
            Category cLin = _doc.Settings.Categories[BuiltInCategory.OST_Lines];
            if (cLin != null)
                foreach (Category sub in cLin.SubCategories)
                {
                    GraphicsStyle gs = sub.GetGraphicsStyle(GraphicsStyleType.Projection);
                    if (gs != null && !estilos.ContainsKey(sub.Name)) estilos[sub.Name] = gs;
                }
            // Grids are added before levels, so when a grid and a level share a name, dimensions
            // resolve to the grid.
            var ejes = new Dictionary<string, Element>(StringComparer.OrdinalIgnoreCase);
            foreach (Element e in new FilteredElementCollector(_doc).OfClass(typeof(Grid)).Cast<Element>()
                .Concat(new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Element>()))
                if (!ejes.ContainsKey(e.Name)) ejes[e.Name] = e;

            // Annotations whose view was not imported, or is no longer a View, fall into neither
            // counter. For example, with 10 annotations, 2 in missing views and 6 rebuilt, the
            // report reads "6 de 8".
            int recreadas = 0, fallos = 0;
            foreach (AnotacionDto a in package.Anotaciones)
            {
                if (!_vistas.TryGetValue(a.VistaId, out ElementId vid)) continue;
                var vista = _doc.GetElement(vid) as View;
                if (vista == null) continue;
                using (var sub = new SubTransaction(_doc))
                {
                    sub.Start();
                    try
                    {
                        bool ok;
                        // Each builder returns false for data it cannot use; that rolls back its
                        // subtransaction just like an exception does, so nothing half-made
                        // remains. Unknown Clase values count as failures.
                        switch (a.Clase)
                        {
                            case "Texto": ok = Texto(a, vista); break;
                            case "Linea": ok = Linea(a, vista, estilos); break;
                            case "Region": ok = Region(a, vista); break;
                            case "Cota": ok = Cota(a, vista, ejes); break;
                            case "Etiqueta": ok = Etiqueta(a, vista); break;
                            case "EtiquetaHab": ok = EtiquetaHabitacion(a, vista); break;
                            case "Detalle": ok = ComponenteDetalle(a, vista); break;
                            default: ok = false; break;
                        }
                        if (ok) { sub.Commit(); recreadas++; }
                        else { sub.RollBack(); fallos++; }
                    }
                    catch (Exception ex)
                    {
                        sub.RollBack();
                        fallos++;
                        ErrorLogger.LogException("MelmeBex", "Puente.Anotacion", ex);
                    }
                }
            }
            if (package.Anotaciones.Count > 0)
                result.Detalle.Add(string.Format("Anotaciones recreadas: {0} de {1}.", recreadas, recreadas + fallos));
        }

        private bool Texto(AnotacionDto a, View vista)
        {
            // Needs a point, a non-empty text and a text type found by name.
            if (a.Punto == null || string.IsNullOrEmpty(a.Texto)) return false;
            TextNoteType tipo = PorNombre<TextNoteType>(a.Tipo);
            if (tipo == null) return false;
            // El ancho guardado puede ser menor que el mínimo admitido para este tipo
            // en este Revit, que entonces lo rechaza.
            double minimo = TextElement.GetMinimumAllowedWidth(_doc, tipo.Id);
            // For example, a stored width of 0.01 with a type minimum of 0.02 creates the note
            // 0.02 wide.
            TextNote.Create(_doc, vista.Id, PuenteGeometria.ToXyz(a.Punto)!,
                Math.Max(a.Ancho, minimo), a.Texto, tipo.Id);
            return true;
        }

        private bool Linea(AnotacionDto a, View vista, Dictionary<string, GraphicsStyle> estilos)
        {
            if (a.Curva == null) return false;
            // Only the first curve of the stored geometry becomes a detail line.
            Curve c = PuenteGeometria.Curvas(a.Curva).FirstOrDefault();
            if (c == null) return false;
            DetailCurve dc = _doc.Create.NewDetailCurve(vista, c);
            // An unknown or missing style name keeps the default line style while the line still
            // counts as created.
            if (a.Tipo != null && estilos.TryGetValue(a.Tipo, out GraphicsStyle gs))
                dc.LineStyle = gs;
            return true;
        }

        private bool Region(AnotacionDto a, View vista)
        {
            if (a.Bucles == null || a.Bucles.Count == 0) return false;
            FilledRegionType tipo = PorNombre<FilledRegionType>(a.Tipo);
            if (tipo == null) return false;
            // Each stored loop is flattened into one curve list. CurveLoop.Create throws if the
            // curves do not join into a loop, which sends the annotation to the failure path.
            var bucles = a.Bucles.Select(b => CurveLoop.Create(
                b.SelectMany(c => PuenteGeometria.Curvas(c)).ToList())).ToList();
            FilledRegion.Create(_doc, tipo.Id, vista.Id, bucles);
            return true;
        }

        private bool Cota(AnotacionDto a, View vista, Dictionary<string, Element> ejes)
        {
            if (a.Curva == null || a.Referencias == null || a.RefElementos == null ||
                a.RefNombres == null) return false;
            Curve linea = PuenteGeometria.Curvas(a.Curva).FirstOrDefault();
            // Only straight dimension lines are supported; an arc or other curve returns false.
            if (!(linea is Line recta)) return false;
            var refs = new ReferenceArray();
            for (int i = 0; i < a.Referencias.Count; i++)
            {
                Element host = null;
                // A stored name that matches a grid or level takes priority; otherwise the created
                // element is used, unless it is listed in _comoForma. If any reference cannot be
                // resolved, the whole dimension is dropped.
                if (!string.IsNullOrEmpty(a.RefNombres[i]) && ejes.TryGetValue(a.RefNombres[i], out Element eje))
                    host = eje;
                else if (_creados.TryGetValue(a.RefElementos[i], out ElementId c) &&
                         !_comoForma.Contains(a.RefElementos[i]))
                    host = _doc.GetElement(c);
                if (host == null) return false;
                if (host is Grid || host is Level || host is ReferencePlane)
                {
                    // Grids, levels and reference planes are referenced as whole elements rather
                    // than faces.
                    refs.Append(new Reference(host));
                    continue;
                }
                // Referencia de cara: mismo elemento, mismo tipo de objeto geométrico.
                string repr = a.Referencias[i];
                // The stable representation is rebuilt on the new host. For example,
                // "abc:0:SURFACE" keeps ":0:SURFACE" and prefixes the host's UniqueId; without a
                // colon, the bare UniqueId is used.
                int dos = repr.IndexOf(':');
                string sufijo = dos >= 0 ? repr.Substring(dos) : "";
                refs.Append(Reference.ParseFromStableRepresentation(_doc, host.UniqueId + sufijo));
            }
            DimensionType tipo = PorNombre<DimensionType>(a.Tipo);
            // If no dimension type has the stored name, the overload without a type is used.
            Dimension d = tipo != null
                ? _doc.Create.NewDimension(vista, recta, refs, tipo)
                : _doc.Create.NewDimension(vista, recta, refs);
            return d != null;
        }

        private bool Etiqueta(AnotacionDto a, View vista)
        {
            if (a.Punto == null || !_creados.TryGetValue(a.Elemento, out ElementId eid)) return false;
            Element elemento = _doc.GetElement(eid);
            if (elemento == null) return false;
            // Needs both family and type names to match; otherwise the tag is placed by category
            // with its default type.
            FamilySymbol tipo = SimbolosAnotacion().FirstOrDefault(s => s.FamilyName == a.Familia && s.Name == a.Tipo);
            XYZ p = PuenteGeometria.ToXyz(a.Punto)!;
            var orient = (Autodesk.Revit.DB.TagOrientation)a.Orientacion;
            if (tipo != null)
            {
                // A symbol must be active before instances of it can be placed.
                if (!tipo.IsActive) tipo.Activate();
                IndependentTag.Create(_doc, tipo.Id, vista.Id, new Reference(elemento),
                    a.Lider, orient, p);
            }
            else
                IndependentTag.Create(_doc, vista.Id, new Reference(elemento),
                    a.Lider, TagMode.TM_ADDBY_CATEGORY, orient, p);
            return true;
        }

        private bool ComponenteDetalle(AnotacionDto a, View vista)
        {
            if (a.Punto == null || a.Familia == null) return false;
            // If the exact type is missing, any type of the same family is used, so the component
            // may come back with a different type.
            FamilySymbol tipo = SimbolosAnotacion().FirstOrDefault(s => s.FamilyName == a.Familia && s.Name == a.Tipo)
                ?? SimbolosAnotacion().FirstOrDefault(s => s.FamilyName == a.Familia);
            if (tipo == null) return false;
            if (!tipo.IsActive) tipo.Activate();
            XYZ p = PuenteGeometria.ToXyz(a.Punto)!;
            FamilyInstance fi = _doc.Create.NewFamilyInstance(p, tipo, vista);
            // A rotation within 1e-9 of zero is skipped. Otherwise the axis passes through the
            // insertion point along the view direction, so the component turns within the view
            // plane.
            if (Math.Abs(a.Rotacion) > 1e-9)
                ElementTransformUtils.RotateElement(_doc, fi.Id,
                    Line.CreateBound(p, p + vista.ViewDirection), a.Rotacion);
            // Parameters are copied after placing and rotating.
            if (a.Parametros != null) _param.Aplicar(fi, a.Parametros, "detalle");
            return true;
        }

        private bool EtiquetaHabitacion(AnotacionDto a, View vista)
        {
            if (a.Punto == null || !_creados.TryGetValue(a.Elemento, out ElementId rid)) return false;
            // The room is referenced through its created id, and only the first two point
            // coordinates become the tag's UV position.
            Autodesk.Revit.DB.Architecture.RoomTag tag = _doc.Create.NewRoomTag(new LinkElementId(rid),
                new UV(a.Punto[0], a.Punto[1]), vista.Id);
            if (tag == null) return false;
            FamilySymbol tipo = PorNombre<FamilySymbol>(a.Tipo);
            // The stored type replaces the default only when it is in the same category as the
            // created tag; if ChangeTypeId fails, it is logged and the tag is still kept and
            // counted.
            if (tipo != null && tipo.Category?.Id == tag.Category?.Id)
            {
                try { tag.ChangeTypeId(tipo.Id); }
                catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Puente.TipoEtiquetaHab", ex); }
            }
            return true;
        }
    }
}
