/*
 * Turns earthwork quantities into DirectShape elements in the Generic Model category and tags each
 * one so it can be found and read back later. Each create method gets a coloured material from
 * InfoPorCategoria and GetOrCreateMaterial and a graphics style from the shared subcategory. It
 * builds geometry in feet from metre input, then sets ApplicationId, an ApplicationDataId from
 * BuildDataId, the element name and the quantity parameters. EnsureSharedParameters should run
 * first so that WriteQuantityParameters finds parameters to fill. FindShapeIds and ReadQuantity
 * recover the shapes and their encoded quantity, and CreateSectionView frames the work area in a
 * dedicated 3D view. All of these edit the document, so they need an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Cuantificacion;
using App.Resources;
using Addin.BrickPlacement;

namespace Excavation
{
    public static class EarthworkShapes
    {
        public const string Aplicacion = "EVVILIN";
        public const string PrefijoDato = "Tierras;";
        public const string Subcategoria = "CJ Movimiento de tierras";
        public const string NombreVista = "CJ Movimiento de tierras";
        /// <summary>
        /// Metres per foot. Inputs arrive in metres and Revit stores feet, so lengths are divided
        /// by this value and volumes by its cube.
        /// </summary>
        private const double FactorMetrosAPies = 0.3048;
        public const string Unidad = "m3";

        /// <summary>
        /// The names EnsureSharedParameters checks for. They are the same set
        /// WriteQuantityParameters writes, so the two must be changed together.
        /// </summary>
        private static readonly string[] ParametrosCuantificacion =
        {
            StringTable.GetCachedString1184(), StringTable.GetCachedString1185(), StringTable.GetCachedString1186(), StringTable.GetCachedString1187(),
            StringTable.GetCachedString1190(), StringTable.GetCachedString1191(), StringTable.GetCachedString1188()
        };

        /// <summary>
        /// Display name used for the element name and for one quantity parameter. Any category not
        /// listed, such as BaseGranular, gets the fallback text.
        /// </summary>
        public static string GetTypeName(EarthworkType categoria)
        {
            return categoria switch
            {
                EarthworkType.Corte => StringTable.GetCachedString1160(),
                EarthworkType.Relleno => StringTable.GetCachedString1161(),
                EarthworkType.Zanjas => StringTable.GetCachedString1162(),
                EarthworkType.RellenoZanjas => StringTable.GetCachedString1163(),
                EarthworkType.Eliminacion => StringTable.GetCachedString1164(),
                EarthworkType.Prestamo => StringTable.GetCachedString1165(),
                _ => StringTable.GetCachedString1166(),
            };
        }

        /// <summary>
        /// Returns three texts per category. WriteQuantityParameters joins the first two into one
        /// value and writes the third on its own. Prestamo has no case here and falls to the
        /// default triple, and Zanjas and Corte share the same third text.
        /// </summary>
        public static (string Cuadro, string Hueco, string Metodo) GetParameterNames(EarthworkType categoria)
        {
            return categoria switch
            {
                EarthworkType.Zanjas => (StringTable.GetCachedString1065(), StringTable.GetCachedString1167(), StringTable.GetCachedString1134()),
                EarthworkType.Corte => (StringTable.GetCachedString1168(), StringTable.GetCachedString1169(), StringTable.GetCachedString1134()),
                EarthworkType.Relleno => (StringTable.GetCachedString1170(), StringTable.GetCachedString1171(), StringTable.GetCachedString1172()),
                EarthworkType.Eliminacion => (StringTable.GetCachedString1173(), StringTable.GetCachedString1174(), StringTable.GetCachedString1175()),
                EarthworkType.RellenoZanjas => (StringTable.GetCachedString1176(), StringTable.GetCachedString1177(), StringTable.GetCachedString1172()),
                EarthworkType.BaseGranular => (StringTable.GetCachedString1178(), StringTable.GetCachedString1179(), StringTable.GetCachedString1180()),
                _ => (StringTable.GetCachedString1181(), StringTable.GetCachedString1182(), StringTable.GetCachedString1183()),
            };
        }

        /// <summary>
        /// A parameter is written only if it exists, is writable and has the expected storage type.
        /// Anything else is skipped without error, so this is harmless before the shared parameters
        /// exist.
        /// </summary>
        public static void WriteQuantityParameters(DirectShape ds, EarthworkType categoria, double volume)
        {
            var (cuadro, hueco, metodo) = GetParameterNames(categoria);
            SetTextoSiExiste(ds, StringTable.GetCachedString1184(), cuadro + StringTable.DecodedString199() + hueco);
            SetTextoSiExiste(ds, StringTable.GetCachedString1185(), GetTypeName(categoria));
            SetTextoSiExiste(ds, StringTable.GetCachedString1186(), metodo);
            SetTextoSiExiste(ds, StringTable.GetCachedString1187(), StringTable.GetCachedString836());
            SetTextoSiExiste(ds, StringTable.GetCachedString1188(), StringTable.GetCachedString1189());
            var simulado = ds.LookupParameter(StringTable.GetCachedString1190());
            // The flag may be bound as an integer or a double, so both storage types receive 1.
            // Any other storage type is left untouched.
            if (simulado is { IsReadOnly: false })
            {
                if (simulado.StorageType == StorageType.Integer) simulado.Set(1);
                else if (simulado.StorageType == StorageType.Double) simulado.Set(1d);
            }
            var volumen = ds.LookupParameter(StringTable.GetCachedString1191());
            // volume is in cubic metres. Dividing by 0.3048³ ≈ 0.0283168 gives cubic feet, so 1 m3
            // is stored as about 35.31.
            if (volumen is { IsReadOnly: false } && volumen.StorageType == StorageType.Double)
                volumen.Set(volume / (FactorMetrosAPies * FactorMetrosAPies * FactorMetrosAPies));
        }

        public static void EnsureSharedParameters(Document doc, UIApplication uiapp)
        {
            // A name counts as present only if its binding includes Generic Model. A name bound
            // only to other categories is still treated as missing.
            var faltan = ParametrosCuantificacion.Where(nombre => !ParametroDeProyectoDefinido(doc, nombre)).ToList();
            if (faltan.Count == 0) return;

            // Any exception from parameter creation is ignored. Shapes then lack those parameters,
            // and the writes simply skip them.
            try
            {
                using var log = new FileLogService();
                var manager = new RevitParameterManager(doc, uiapp, log);
                // Creates only definitions that are both missing and meant for Generic Model.
                // Names are matched exactly against p.Nombre.
                manager.CrearParametros(ParameterDefinitions.GetTodos().Where(p => faltan.Contains(p.Nombre) && p.BuiltInCategoryId == (int)BuiltInCategory.OST_GenericModel).ToList());
            }
            catch (Exception)
            {
            }
        }

        private static bool ParametroDeProyectoDefinido(Document doc, string nombre)
        {
            var iterator = doc.ParameterBindings.ForwardIterator();
            while (iterator.MoveNext())
            {
                // The first binding whose definition name matches decides the result. Later
                // bindings with the same name are never examined.
                if (iterator.Key?.Name != nombre) continue;
                return iterator.Current is ElementBinding eb && eb.Categories.Contains(Category.GetCategory(doc, BuiltInCategory.OST_GenericModel));
            }
            return false;
        }

        private static void SetTextoSiExiste(Element elemento, string nombre, string valor)
        {
            var parametro = elemento.LookupParameter(nombre);
            if (parametro is { IsReadOnly: false } && parametro.StorageType == StorageType.String) parametro.Set(valor);
        }

        /// <summary>
        /// Creates an element with no geometry, carrying only the identifiers and quantity
        /// parameters. A volume of 1e-6 or less returns null, so callers must handle null.
        /// </summary>
        public static DirectShape CreateDirectShape(Document doc, EarthworkType categoria, double volume, string simulado)
        {
            if (volume <= 1e-6) return null;
            var ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
            ds.ApplicationId = StringTable.DecodedString164();
            ds.ApplicationDataId = BuildDataId(categoria, volume, simulado);
            ds.Name = GetTypeName(categoria);
            WriteQuantityParameters(ds, categoria, volume);
            return ds;
        }

        /// <summary>
        /// Color de la geometría
        /// </summary>
        private static (string Nombre, byte R, byte G, byte B, int Transparencia) InfoPorCategoria(EarthworkType categoria)
        {
            // Each tuple is the material name, RGB colour and transparency (0 opaque to 100
            // clear). Eliminacion, Prestamo and BaseGranular all fall to the last entry, so they
            // resolve to one shared material by name.
            return categoria switch
            {
                EarthworkType.Corte => (StringTable.GetCachedString1194(), 196, 72, 52, 20),
                EarthworkType.Relleno => (StringTable.GetCachedString1195(), 86, 160, 82, 20),
                EarthworkType.Zanjas => (StringTable.GetCachedString1196(), 150, 104, 62, 60),
                EarthworkType.RellenoZanjas => (StringTable.GetCachedString1197(), 214, 186, 120, 40),
                _ => (StringTable.GetCachedString1198(), 168, 168, 160, 0),
            };
        }

        public static string BuildDataId(EarthworkType categoria, double volume, string simulado)
        {
            // Joins the category, volume and simulado with fixed separators. The volume is
            // formatted with the invariant culture, so the text is identical under any user
            // locale.
            return StringTable.GetCachedString1199() + categoria.ToString() + StringTable.GetCachedString1200() + volume.ToString(StringTable.GetCachedString1201(), CultureInfo.InvariantCulture) + StringTable.GetCachedString1202() + simulado;
        }

        public static List<ElementId> FindShapeIds(Document doc)
        {
            // Shapes are recognised only by ApplicationId, so every create method must stamp this
            // same value.
            return new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                .Where(d => d.ApplicationId == StringTable.DecodedString164()).Select(d => d.Id).ToList();
        }

        /// <summary>
        /// Builds a shape from a mesh, optionally carving the restar solids out of it. Returns null
        /// for an empty mesh.
        /// </summary>
        public static DirectShape CreateMeshShape(Document doc, EarthworkType categoria, TriangleMesh malla, double volume, string simulado, IList<Solid> restar = null)
        {
            if (malla.CantidadTriangulos == 0) return null;
            var (mat, r, g, b, t) = InfoPorCategoria(categoria);
            var material = GetOrCreateMaterial(doc, mat, r, g, b, t);
            ElementId estiloId = GetOrCreateSubcategory(doc);
            var formas = CrearDirectShape(malla, material, estiloId);
            // With no restar list and no built geometry, nothing is created. With a restar list,
            // even an empty one, the element is still created and may end up with no shape but
            // keeps its parameters.
            if (formas.Count == 0 && restar == null) return null;
            // Subtraction can drop pieces, so formas may become empty here. In that case SetShape
            // is skipped.
            if (restar != null && restar.Count > 0) formas = RestarDelSolido(formas, restar);
            var ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
            ds.ApplicationId = StringTable.DecodedString164();
            ds.ApplicationDataId = BuildDataId(categoria, volume, simulado);
            if (formas.Count > 0) ds.SetShape(formas);
            ds.Name = GetTypeName(categoria);
            // Sets the element-level material in addition to the per-face material applied in
            // CrearDirectShape. The step is skipped when the parameter is missing or read-only.
            var pMat = ds.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
            if (pMat is { IsReadOnly: false }) pMat.Set(material);
            WriteQuantityParameters(ds, categoria, volume);
            return ds;
        }

        private static List<GeometryObject> RestarDelSolido(List<GeometryObject> formas, IList<Solid> restar)
        {
            var resultado = new List<GeometryObject>();
            foreach (GeometryObject geometria in formas)
            {
                // Anything that is not a Solid with positive volume is dropped from the result.
                if (geometria is not Solid s || s.Volume <= 0) continue;
                Solid macizo = s;
                // If any difference operation throws, the whole piece is dropped rather than kept
                // partly cut.
                bool rapadoCompleto = true;
                var cajaMacizo = ObtenerOutline(macizo);
                foreach (Solid hueco in restar)
                {
                    // A cheap box test comes first, so a hole whose box does not touch the piece
                    // never reaches the Boolean call.
                    if (!ObtenerOutline(hueco).Intersects(cajaMacizo, 0)) continue;
                    try
                    {
                        Solid r = BooleanOperationsUtils.ExecuteBooleanOperation(macizo, hueco, BooleanOperationsType.Difference);
                        // A result of 1e-9 or less is ignored and the piece keeps its previous
                        // shape. A hole that would remove everything therefore leaves the solid as
                        // it was.
                        if (r != null && r.Volume > 1e-9) macizo = r;
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException) { rapadoCompleto = false; break; }
                }
                if (rapadoCompleto) resultado.Add(macizo);
            }
            return resultado;
        }

        private static Outline ObtenerOutline(Solid s)
        {
            // The box is in the solid's local frame. Both corners are transformed and then
            // re-sorted per axis so that Outline receives min below max.
            var bb = s.GetBoundingBox();
            XYZ t1 = bb.Transform.OfPoint(bb.Min);
            XYZ t2 = bb.Transform.OfPoint(bb.Max);
            return new Outline(new XYZ(Math.Min(t1.X, t2.X), Math.Min(t1.Y, t2.Y), Math.Min(t1.Z, t2.Z)),
                               new XYZ(Math.Max(t1.X, t2.X), Math.Max(t1.Y, t2.Y), Math.Max(t1.Z, t2.Z)));
        }

        /// <summary>
        /// Extrudes every platform contour upward by alturaBase into flat slabs. The quantity
        /// encoded and written is profundidad exactly as passed, not the extruded volume.
        /// </summary>
        public static DirectShape CreateBaseGranularShape(Document doc, IEnumerable<Platform> grupos, double alturaBase, double profundidad, string simulado)
        {
            if (alturaBase <= 0.0001) return null;
            var (mat, r, g, b, t) = InfoPorCategoria(EarthworkType.BaseGranular);
            var material = GetOrCreateMaterial(doc, mat, r, g, b, t);
            ElementId estiloId = GetOrCreateSubcategory(doc);
            var opciones = new SolidOptions(material, estiloId);
            var formas = new List<GeometryObject>();
            foreach (var grupo in grupos)
            {
                foreach (var c in grupo.Contornos)
                {
                    try
                    {
                        // The slab sits at the lowest platform height found at the contour
                        // vertices. For example, heights of 10.2, 9.8 and 10.0 m give a base at
                        // 9.8 m. An empty contour makes Min throw an exception that the catch
                        // below does not cover.
                        double cota = Enumerable.Range(0, c.Cantidad).Min(i => grupo.EvaluateAt(c.GetVertexX(i), c.GetVertexY(i)));
                        var curva = new CurveLoop();
                        for (int i = 0; i < c.Cantidad; i++)
                        {
                            // j wraps to 0 on the last vertex, which closes the loop. If a contour
                            // already repeats its first point, the closing edge has zero length
                            // and throws, and the catch skips that contour.
                            int j = (i + 1) % c.Cantidad;
                            curva.Append(Line.CreateBound(new XYZ(c.GetVertexX(i) / FactorMetrosAPies, c.GetVertexY(i) / FactorMetrosAPies, cota / FactorMetrosAPies), new XYZ(c.GetVertexX(j) / FactorMetrosAPies, c.GetVertexY(j) / FactorMetrosAPies, cota / FactorMetrosAPies)));
                        }
                        // The height is converted to feet like the coordinates, so 0.3 m becomes
                        // about 0.984 ft.
                        formas.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { curva }, XYZ.BasisZ, alturaBase / FactorMetrosAPies, opciones));
                    }
                    catch (Autodesk.Revit.Exceptions.ApplicationException) { }
                }
            }
            if (formas.Count == 0) return null;
            var ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
            ds.ApplicationId = StringTable.DecodedString164();
            ds.ApplicationDataId = BuildDataId(EarthworkType.BaseGranular, profundidad, simulado);
            ds.SetShape(formas);
            ds.Name = GetTypeName(EarthworkType.BaseGranular);
            var pMat = ds.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
            if (pMat is { IsReadOnly: false }) pMat.Set(material);
            WriteQuantityParameters(ds, EarthworkType.BaseGranular, profundidad);
            return ds;
        }

        private static List<GeometryObject> CrearDirectShape(TriangleMesh malla, ElementId material, ElementId estiloId)
        {
            var geometrias = new List<GeometryObject>();
            foreach (var triangulo in malla.SplitIntoComponents())
            {
                // Components with fewer than four triangles are skipped, since four faces are the
                // fewest that can close a solid.
                if (triangulo.CantidadTriangulos < 4) continue;
                // Only components with no boundary edges open a closed face set. Open ones still
                // go through the Salvage fallback.
                bool cerrada = triangulo.CountBoundaryEdges() == 0;
                var constructor = new TessellatedShapeBuilder { Target = TessellatedShapeBuilderTarget.Solid, Fallback = TessellatedShapeBuilderFallback.Salvage, GraphicsStyleId = estiloId };
                constructor.OpenConnectedFaceSet(cerrada);
                var puntos = triangulo.Vertices.Select(v => new XYZ(v.X / FactorMetrosAPies, v.Y / FactorMetrosAPies, v.Z / FactorMetrosAPies)).ToList();
                // Triangulos is a flat index list with three entries per face, pointing into
                // puntos, which is already converted to feet.
                for (int i = 0; i < triangulo.Triangulos.Count; i += 3) constructor.AddFace(new TessellatedFace(new List<XYZ> { puntos[triangulo.Triangulos[i]], puntos[triangulo.Triangulos[i + 1]], puntos[triangulo.Triangulos[i + 2]] }, material));
                constructor.CloseConnectedFaceSet();
                // A component that fails to build is skipped, so the result can hold fewer pieces
                // than the mesh had components.
                try { constructor.Build(); geometrias.AddRange(constructor.GetBuildResult().GetGeometricalObjects()); } catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            }
            return geometrias;
        }

        public static ElementId GetOrCreateMaterial(Document doc, string nombre, byte r, byte g, byte b, int transparencia)
        {
            // Lookup is by name, ignoring case. An existing material keeps its own colour and
            // transparency, so the given values apply only when a new material is created.
            var existente = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(m => string.Equals(m.Name, nombre, StringComparison.OrdinalIgnoreCase));
            if (existente != null) return existente.Id;
            ElementId nuevaId = Material.Create(doc, nombre);
            if (doc.GetElement(nuevaId) is Material nuevo)
            {
                nuevo.Color = new Autodesk.Revit.DB.Color(r, g, b);
                nuevo.Transparency = transparencia;
                nuevo.SurfaceForegroundPatternColor = new Autodesk.Revit.DB.Color(r, g, b);
            }
            return nuevaId;
        }

        public static ElementId GetOrCreateSubcategory(Document doc)
        {
            var genericModel = Category.GetCategory(doc, BuiltInCategory.OST_GenericModel);
            Category cat = null;
            // The subcategory is matched by exact, case-sensitive name.
            foreach (Category c in genericModel.SubCategories) if (c.Name == StringTable.GetCachedString1203()) { cat = c; break; }
            if (cat == null)
            {
                cat = doc.Settings.Categories.NewSubcategory(genericModel, StringTable.GetCachedString1203());
                cat.LineColor = new Autodesk.Revit.DB.Color(120, 80, 50);
                // Runs only when the subcategory is new. It hides the subcategory in every
                // template and in every view without a template, so new shapes stay out of
                // existing views. Views that follow a template take the template's setting.
                foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
                {
                    if (v.Name == StringTable.GetCachedString1203()) continue;
                    if (!v.IsTemplate && v.ViewTemplateId != ElementId.InvalidElementId) continue;
                    // A view that refuses the change is skipped, and the remaining views are still
                    // processed.
                    try { if (v.CanCategoryBeHidden(cat.Id)) v.SetCategoryHidden(cat.Id, true); } catch (Autodesk.Revit.Exceptions.ApplicationException) { }
                }
            }
            // The projection graphics style is what the geometry builders use as their
            // GraphicsStyleId.
            return cat.GetGraphicsStyle(GraphicsStyleType.Projection).Id;
        }

        public static View3D CreateSectionView(Document doc, double xMin, double yMin, double zMin, double xMax, double yMax, double zMax)
        {
            // Reuses an existing non-template 3D view with this name. Only a new view gets its
            // name, detail, style and orientation set, while the visibility changes and the
            // section box below apply on every call.
            var vista = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => !v.IsTemplate && v.Name == StringTable.GetCachedString1203());
            if (vista == null)
            {
                var tipo = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                // Returns null when the document has no 3D view family type.
                if (tipo == null) return null;
                vista = View3D.CreateIsometric(doc, tipo.Id);
                vista.Name = StringTable.GetCachedString1203();
                // Detaching the template lets the category visibility set below take effect in
                // this view.
                vista.ViewTemplateId = ElementId.InvalidElementId;
                vista.DetailLevel = ViewDetailLevel.Fine;
                vista.DisplayStyle = DisplayStyle.Shading;
                // Copies the orientation of the active 3D view. If that fails, the default
                // isometric orientation is kept.
                if (doc.ActiveView is View3D av && !av.IsTemplate) { try { vista.SetOrientation(av.GetOrientation()); } catch (Autodesk.Revit.Exceptions.ApplicationException) { } }
            }
            var cat = Category.GetCategory(doc, BuiltInCategory.OST_GenericModel).SubCategories.Cast<Category>().FirstOrDefault(sc => sc.Name == StringTable.GetCachedString1203());
            // GetOrCreateSubcategory hides the subcategory when it creates it, so it is shown
            // explicitly in this view. If the subcategory does not exist, this step does nothing.
            if (cat != null && vista.CanCategoryBeHidden(cat.Id)) vista.SetCategoryHidden(cat.Id, false);
            foreach (var b in new[] { BuiltInCategory.OST_Topography, BuiltInCategory.OST_Levels, BuiltInCategory.OST_Grids })
            {
                var c = Category.GetCategory(doc, b);
                if (c != null && vista.CanCategoryBeHidden(c.Id)) vista.SetCategoryHidden(c.Id, true);
            }
            // Bounds arrive in metres and are converted to feet. The box keeps its default
            // identity transform, so min and max are model coordinates and each min must lie below
            // its max.
            vista.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(xMin / FactorMetrosAPies, yMin / FactorMetrosAPies, zMin / FactorMetrosAPies), Max = new XYZ(xMax / FactorMetrosAPies, yMax / FactorMetrosAPies, zMax / FactorMetrosAPies) });
            vista.IsSectionBoxActive = true;
            return vista;
        }

        public static double ReadQuantity(DirectShape ds)
        {
            string id = ds.ApplicationDataId ?? string.Empty;
            foreach (var parte in id.Split(';'))
            {
                // Returns the value from the first part that starts with the prefix and whose text
                // after the first two characters parses as an invariant number. Returns 0 when no
                // part matches or the ID is null.
                if (parte.StartsWith(StringTable.GetCachedString1204(), StringComparison.Ordinal) && double.TryParse(parte.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return v;
            }
            return 0;
        }
    }
}
