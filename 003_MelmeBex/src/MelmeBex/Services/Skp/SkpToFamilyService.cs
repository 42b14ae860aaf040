/*
 * Turns an in-memory SKP model into a saved Revit family file and returns its path. CreateFamily
 * copies textures to a permanent folder first, then opens a new family document from a template
 * picked by ResolveTemplate. Inside one transaction it sets the category, builds materials and
 * geometry through BuildGeometry, and fills identity parameters. BuildGeometry tries each
 * connected part as a detected primitive solid, then as tessellated solids, and collects whatever
 * remains into one DirectShape. The family is saved with a 3D preview view and always closed
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using MelmeBex.Models.Skp;
using MelmeBex.Localization;
using ErrorLogService = Diagnostics2.ErrorLogger;

namespace MelmeBex.Services.Skp
{
    /// <summary>
    /// Convierte un malla SKP en memoria a una familia de Revit (.rfa).
    ///
    /// Por cada SkpMesh se construye un <see cref="TessellatedShapeBuilder"/>: cada
    /// triángulo se añade como <see cref="TessellatedFace"/> asociado a su MATERIAL (uno por
    /// material + textura, con esa textura como apariencia), y se obtiene geometría
    /// sólida. Los triángulos degenerados se omiten con validación previa
    /// (<c>DoesFaceHaveEnoughLoopsAndVertices</c>).
    ///
    /// ⚠ Restricción de la API: el TessellatedShapeBuilder exige caras <b>planas</b>.
    /// Si SketchUp guardó las caras curvas como polígonos (lo habitual con módulos
    /// curvos), ese constructor no podrá cerrar el sólido. Por eso, si falla, se
    /// usa el <i>respaldo DirectShape con malla triangular</i>: se colocan los
    /// vértices y la lista de triángulos tal cual, sin necesidad de planitud.
    /// </summary>
    public class SkpToFamilyService
    {
        /// <summary>
        /// Written into the Manufacturer identity parameter by SetIdentityParameters; callers may
        /// replace the default before calling CreateFamily.
        /// </summary>
        public string Manufacturer { get; set; } = "MelmeBex";

        /// <summary>
        /// Crea la familia .rfa desde la malla SKP y devuelve su ruta.
        /// Siempre guarda en disco para poder cargarla con LoadFamily.
        /// </summary>
        public string CreateFamily(Autodesk.Revit.UI.UIApplication uiApp, SkpFile skp, SkpFamilyCategoryItem category,
                                    string familyName, string outputDir)
        {
            if (uiApp == null) throw new ArgumentNullException("uiApp");
            if (skp == null) throw new ArgumentNullException("skp");
            // A model with no meshes fails here, before any template search or document creation.
            if (skp.Meshes.Count == 0) throw new InvalidOperationException(Lang.Get("Skp_Err_SinGeometria"));
            // If both the given name and skp.Name are blank, SanitizeFileName later turns the file
            // name into "SkpFamily".
            if (string.IsNullOrWhiteSpace(familyName)) familyName = skp.Name;
            if (string.IsNullOrWhiteSpace(outputDir))
                outputDir = Path.Combine(Path.GetTempPath(), "MelmeBex", "SkpFamilies");
            // CreateDirectory does nothing when the folder already exists, so repeated runs are
            // fine.
            Directory.CreateDirectory(outputDir);

            Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;
            // Returns "" when no template folder or template is found, which the check below turns
            // into the localized "no template" error.
            string template = ResolveTemplate(app, category);
            if (string.IsNullOrEmpty(template) || !File.Exists(template))
                throw new InvalidOperationException(Lang.Get("Skp_Err_SinPlantilla"));
            ErrorLogService.Info("Skp", "Plantilla para " + familyName + ": " + template);

            // This must run before NewFamilyDocument and BuildGeometry, because it rewrites each
            // textured material's TexturePath to the permanent copy that TryApplyTexture later
            // links by path.
            GuardarTexturas(skp, familyName);

            Document famDoc = app.NewFamilyDocument(template);
            if (famDoc == null) throw new InvalidOperationException(Lang.Get("Skp_Err_DocFamilia"));

            string path;
            try
            {
                // If anything inside throws, disposing the uncommitted transaction rolls it back,
                // and the finally block below still closes the document.
                using (Transaction trans = new Transaction(famDoc, "SKP to Family"))
                {
                    trans.Start();

                    // Categoría explícita antes de crear los tipos/materiales.
                    try
                    {
                        // The category is set before geometry and materials are created; if it
                        // cannot be resolved or set, the template's own category stays and only a
                        // log entry is written.
                        Category famCat = Category.GetCategory(famDoc, category.Category);
                        if (famCat != null) famDoc.OwnerFamily.FamilyCategory = famCat;
                    }
                    catch (Exception ex) { ErrorLogService.Error("Skp", "SkpToFamilyService.CreateFamily", ex); }

                    // Throws when no primitive, solid or mesh could be created, which aborts the
                    // whole family.
                    string geomSummary = BuildGeometry(famDoc, app, skp);
                    SetIdentityParameters(famDoc, skp, familyName, geomSummary);

                    // The transaction is committed before SaveAs, since a document cannot be saved
                    // while a transaction is still open.
                    trans.Commit();
                }

                // OverwriteExistingFile means a second conversion with the same family name
                // replaces the earlier .rfa in outputDir.
                path = Path.Combine(outputDir, SanitizeFileName(familyName) + ".rfa");
                SaveAsOptions opts = new SaveAsOptions();
                opts.OverwriteExistingFile = true;
                // Vista 3D de la previsualización de la miniatura del .rfa.
                try
                {
                    // Template views are skipped because they cannot serve as the preview view.
                    View3D v3 = new FilteredElementCollector(famDoc)
                        .OfClass(typeof(View3D)).Cast<View3D>()
                        .FirstOrDefault(v => !v.IsTemplate);
                    if (v3 == null)
                    {
                        ViewFamilyType vft = new FilteredElementCollector(famDoc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                            .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                        if (vft != null)
                        {
                            // A separate transaction is needed here because the main one has
                            // already been committed.
                            using (Transaction tv = new Transaction(famDoc, "Vista previa 3D"))
                            { tv.Start(); v3 = View3D.CreateIsometric(famDoc, vft.Id); tv.Commit(); }
                        }
                    }
                    // Any failure while finding or creating the preview is only logged, and the
                    // family is then saved without PreviewViewId.
                    if (v3 != null) opts.PreviewViewId = v3.Id;
                }
                catch (Exception ex) { ErrorLogService.Error("Skp", "SkpToFamilyService.CreateFamily", ex); }

                famDoc.SaveAs(path, opts);
            }
            finally
            {
                // Close(false) discards unsaved changes; it runs on success and failure alike, and
                // a failure to close is logged without replacing an earlier exception.
                try { famDoc.Close(false); } catch (Exception ex) { ErrorLogService.Error("Skp", "SkpToFamilyService.CreateFamily", ex); }
            }
            return path;
        }

        /// <summary>
        /// Resuelve una plantilla para la categoría, de forma versión-agnóstica: busca el nombre
        /// esperado (con variantes métrica/métrico), luego CUALQUIER plantilla libre de esa
        /// categoría por palabras clave, yendo a la más genérica si no existe; y, en último caso,
        /// una plantilla libre cualquiera. Devuelve "" si no hay ninguna.
        /// </summary>
        internal static string ResolveTemplate(Autodesk.Revit.ApplicationServices.Application app, SkpFamilyCategoryItem category)
        {
            // Roots come ordered as the current template folder first, then installed version
            // folders from newest to oldest.
            List<string> roots = GetTemplateRoots(app);
            if (roots.Count == 0) return "";
            // Each candidate name is tried in every root before moving to the next name, so a
            // precise name in an older folder beats a weaker name in the current one.
            foreach (string wanted in CandidateTemplateNames(category))
                foreach (string root in roots)
                {
                    string direct = Path.Combine(root, wanted);
                    if (File.Exists(direct)) return direct;
                    try
                    {
                        // The recursive search covers subfolders of a root; an unreadable folder
                        // is logged and the loop moves on to the next root.
                        string found = Directory.EnumerateFiles(root, wanted, SearchOption.AllDirectories).FirstOrDefault();
                        if (!string.IsNullOrEmpty(found) && File.Exists(found)) return found;
                    } catch (Exception ex) { ErrorLogService.Error("Skp", "SkpToFamilyService.ResolveTemplate", ex); }
                }
            // SOLO plantillas de familia LIBRE: las basadas, adaptativas y de detalle/sistema
            // se descartan. Se prefiere la de la categoría, luego la genérica y luego cualquiera.
            List<string> libres = PlantillasLibres(roots);
            string[] keywords = CategoryKeywords(category);
            // Keywords are matched against the lowercased file name without extension, so "Metric
            // Furniture.rft" matches "furniture".
            string byCat = libres.FirstOrDefault(f => keywords.Any(k => Nombre(f).Contains(k)));
            if (byCat != null) return byCat;
            // Passing null to CategoryKeywords yields the generic-model words, which serve as the
            // second choice.
            string generico = libres.FirstOrDefault(f => CategoryKeywords(null).Any(k => Nombre(f).Contains(k)));
            // Because PlantillasLibres sorts metric and shorter names first, FirstOrDefault in
            // each step picks the plainest metric template.
            return generico ?? libres.FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Lowercased name without folder or extension; all keyword and mark lists are compared
        /// against this form.
        /// </summary>
        private static string Nombre(string archivo) => Path.GetFileNameWithoutExtension(archivo).ToLowerInvariant();

        // Basadas en elemento anfitrión, adaptativas, patrón, sistema, perfil, de detalle/anotación.
        private static readonly string[] MarcasAlojadas = { "based", "basad", "basé", "basiert", "adaptive", "adaptativ", "adaptatif", "adaptiv", "pattern", "patrón", "patron", "muster", "hosted", "alojad", "system", "sistema", "système", "profile", "perfil", "profil", "two level", "dos niveles", "detail", "detalle", "détail", "annotation", "anotaci", "tag", "etiqueta", "title", "rótulo", "rotulo" };

        /// <summary>Plantillas .rft de familia LIBRE apta para el cuerpo de una familia SKP: sin marcas de basada/adaptativa/sistema/detalle, métricas primero y, entre ellas, el nombre más corto (la genérica pelada) primero.</summary>
        private static List<string> PlantillasLibres(List<string> roots)
        {
            List<string> found = new List<string>();
            foreach (string root in roots)
                try
                {
                    // Templates found under more than one root appear once per root; the ordering
                    // below does not remove duplicates.
                    found.AddRange(Directory.EnumerateFiles(root, "*.rft", SearchOption.AllDirectories)
                        .Where(f => !MarcasAlojadas.Any(m => Nombre(f).Contains(m))));
                } catch (Exception ex) { ErrorLogService.Error("Skp", "SkpToFamilyService.PlantillasLibres", ex); }
            // Métricas primero; entre ellas, la genérica pelada (más corta) antes que las variantes.
            return found
                .OrderByDescending(f => Nombre(f).Contains("metric") || Nombre(f).Contains("métric") || Nombre(f).StartsWith("m_"))
                .ThenBy(f => Nombre(f).Length)
                .ToList();
        }

        /// <summary>Todas las carpetas donde puede haber plantillas (.rft): la del instalador actual y todas las de las versiones anteriores, que a veces son las únicas que tienen un "Generic Model", "Furniture", "Planting"… completo. Cada ruta se recorre recursivamente al buscar, así que también caen subcarpetas como "Internacional".</summary>
        private static List<string> GetTemplateRoots(Autodesk.Revit.ApplicationServices.Application app)
        {
            List<string> roots = new List<string>();
            try
            {
                // FamilyTemplatePath can be empty or point to a missing folder, and in that case
                // only the version folders below are used.
                string current = app.FamilyTemplatePath;
                if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current)) roots.Add(current);
            } catch (Exception ex) { ErrorLogService.Error("Skp", "SkpToFamilyService.GetTemplateRoots", ex); }

            // Todas las versiones instaladas de Revit (ProgramData > Autodesk > RVT <año>),
            // desde la del instalador actual hacia atrás. Las plantillas se buscan recursivamente,
            // así que también atrapamos subcarpetas como "Internacional".
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!string.IsNullOrEmpty(common))
            {
                string basePath = Path.Combine(common, "Autodesk");
                if (Directory.Exists(basePath))
                {
                    try
                    {
                        // If VersionNumber does not parse, actual stays 0 and the Where clause
                        // below keeps every version folder.
                        int actual; int.TryParse(app.VersionNumber, out actual);
                        var versions = Directory.EnumerateDirectories(basePath, "RVT *", SearchOption.TopDirectoryOnly)
                            .Select(d => { int y; return new { Dir = d, Year = int.TryParse(Path.GetFileName(d).Substring(4).Trim(), out y) ? y : 0 }; })
                            .Where(x => actual == 0 || x.Year <= actual)
                            .OrderByDescending(x => x.Year);
                        foreach (var v in versions)
                        {
                            string ft = Path.Combine(v.Dir, "Family Templates");
                            // The case-insensitive check stops the current template folder from
                            // being added a second time when it is also one of these version
                            // folders.
                            if (Directory.Exists(ft) && !roots.Contains(ft, StringComparer.OrdinalIgnoreCase)) roots.Add(ft);
                        }
                    } catch (Exception ex) { ErrorLogService.Error("Skp", "SkpToFamilyService.GetTemplateRoots", ex); }
                }
            }
            return roots;
        }

        /// <summary>Nombres de plantilla candidatos sin ruta: el de la categoría, sus variantes métrica/métrico y, al final, las de Modelo genérico.</summary>
        private static IEnumerable<string> CandidateTemplateNames(SkpFamilyCategoryItem c)
        {
            // The category's own template name always goes first; the switch then adds English and
            // Spanish metric and imperial variants for the known categories.
            yield return c.TemplateName;
            switch (c.Category)
            {
                case BuiltInCategory.OST_Entourage:
                    yield return "Metric Entourage.rft"; yield return "Entourage.rft"; yield return "Entorno métrico.rft"; yield return "Entorno metrico.rft"; break;
                case BuiltInCategory.OST_Planting:
                    yield return "Metric Planting.rft"; yield return "Planting.rft"; yield return "Plantación métrica.rft"; yield return "Plantacion metrica.rft"; break;
                case BuiltInCategory.OST_LightingFixtures:
                    yield return "Metric Lighting Fixture.rft"; yield return "Lighting Fixture.rft"; yield return "Aparato de iluminación métrico.rft"; yield return "Aparato de iluminacion metrico.rft"; break;
                case BuiltInCategory.OST_Furniture:
                    yield return "Metric Furniture.rft"; yield return "Furniture.rft"; yield return "Mobiliario métrico.rft"; yield return "Mobiliario metrico.rft"; break;
                case BuiltInCategory.OST_GenericModel:
                    yield return "Metric Generic Model.rft"; yield return "Generic Model.rft"; yield return "Modelo genérico métrico.rft"; yield return "Modelo generico metrico.rft"; yield return "Gabarit générique métrique.rft"; break;
            }
            // These generic-model names are appended for every category, so the generic category
            // sees them twice; a repeat only re-checks the same file.
            yield return "Metric Generic Model.rft";
            yield return "Modelo genérico métrico.rft";
            yield return "Generic Model.rft";
        }

        /// <summary>Palabras que delatan una plantilla apta para la categoría (nombres en español, inglés, francés y alemán); sin categoría conocida se usan las de línea genérica.</summary>
        private static string[] CategoryKeywords(SkpFamilyCategoryItem c)
        {
            // The null-conditional lets ResolveTemplate pass null to get the default generic
            // words.
            switch (c?.Category)
            {
                case BuiltInCategory.OST_Furniture: return new[] { "furniture", "mobiliario", "mobilier", "möbel" };
                case BuiltInCategory.OST_Planting: return new[] { "planting", "plantac", "plantation", "pflanz" };
                case BuiltInCategory.OST_Entourage: return new[] { "entourage", "entorno", "umgebung" };
                case BuiltInCategory.OST_LightingFixtures: return new[] { "lighting", "iluminaci", "éclairage", "leucht" };
                default: return new[] { "generic", "genérico", "generico", "générique", "generisch" };
            }
        }

        /// <summary>
        /// Construye la geometría de la familia. Cada malla se parte en componentes conexos:
        ///
        ///  · Las figuras básicas detectadas (esfera/cilindro/cono) se crean como
        ///    <c>FreeFormElement</c> con su material.
        ///  · El resto se subdivide y se tesela con <c>TessellatedShapeBuilder</c>; los
        ///    sólidos resultantes van como <c>FreeFormElement</c> y lo que no se pueda crear
        ///    así se reúne en <b>un único</b> <c>DirectShape</c> de Modelo genérico.
        /// </summary>
        /// <returns>Resumen de qué figuras quedaron paramétricas editables.</returns>
        private static string BuildGeometry(Document famDoc, Autodesk.Revit.ApplicationServices.Application app, SkpFile skp)
        {
            // Maps each material key to its new material id; keys whose creation failed map to
            // InvalidElementId, so their meshes get no material.
            Dictionary<string, ElementId> matIds = CreateSkpMaterials(famDoc, app, skp.Meshes);

            List<GeometryObject> directShapeObjects = new List<GeometryObject>();
            int solidsPrimitivos = 0;
            // Tolerance in Revit internal units (feet), used by TryBuild to drop near-zero edges
            // and triangles.
            const double currentTol = 1e-6;
            BuildStats stats = new BuildStats();

            foreach (SkpMesh mesh in skp.Meshes)
            {
                ElementId matId = ElementId.InvalidElementId;
                ElementId found;
                // The mesh?. guard allows a null mesh here; the null check just below then skips
                // it.
                if (mesh?.Material != null && matIds.TryGetValue(mesh.Material.Key, out found))
                    matId = found;

                if (mesh == null) continue;
                foreach (SkpMesh part in SkpMeshOps.SplitConnected(mesh)) // una parte por componente conexo
                {
                    // Figura básica (esfera/cilindro/cono) → sólido paramétrico.
                    SkpPrimitive prim = SkpPrimitiveDetector.Detect(part);
                    if (prim != null)
                    {
                        // The primitive solid is built with matId; if it is null or has no faces,
                        // the part falls through to the tessellated path.
                        Solid ps = SkpPrimitiveBuilder.Build(prim, matId);
                        if (ps != null && ps.Faces.Size > 0)
                        {
                            try
                            {
                                // If creating the FreeFormElement throws, the exception is logged
                                // and the part continues as a mesh instead of being lost.
                                FreeFormElement ff = FreeFormElement.Create(famDoc, ps);
                                if (ff != null && matId != ElementId.InvalidElementId)
                                    TrySetFreeFormMaterial(ff, matId);
                                solidsPrimitivos++;
                                stats.CountPrimitive(prim.Kind);
                                // Skips the tessellated path only after the primitive was really
                                // created.
                                continue; // figura exportada como sólido paramétrico
                            }
                            catch (Exception ex) { ErrorLogService.Error("Skp", "SkpToFamilyService.BuildGeometry", ex); }
                        }
                    }

                    // Lo demás por malla: se subdivide y se tesela triángulo a triángulo.
                    SkpMesh cls = SkpMeshSubdivider.Process(part);
                    // Counted as subdivided only when Process returns a different object than the
                    // part it received.
                    if (!ReferenceEquals(cls, part)) stats.Subdivided++;
                    // stats.Mesh counts parts sent down the mesh path, not the number of elements
                    // that result from them.
                    stats.Mesh++;
                    foreach (GeometryObject gObj in BuildObjects(cls, matId, currentTol))
                    {
                        // Los sólidos se intentan crear como FreeFormElement; lo que no,
                        // queda para el DirectShape.
                        Solid sg = gObj as Solid;
                        if (sg != null && sg.Faces.Size > 0)
                        {
                            bool asFF = false;
                            try
                            {
                                // Tessellated solids are promoted to FreeFormElement like
                                // primitives, so solidsPrimitivos also counts them and not only
                                // spheres, cylinders and cones.
                                FreeFormElement ff = FreeFormElement.Create(famDoc, sg);
                                if (ff != null && matId != ElementId.InvalidElementId)
                                    TrySetFreeFormMaterial(ff, matId);
                                solidsPrimitivos++;
                                asFF = true;
                            }
                            catch { asFF = false; }
                            // A solid that FreeFormElement rejects, and any non-solid result such
                            // as an open mesh, ends up in the single shared DirectShape.
                            if (!asFF) directShapeObjects.Add(gObj);
                        }
                        else
                            directShapeObjects.Add(gObj);
                    }
                }
            }

            if (directShapeObjects.Count > 0)
            {
                // One Generic Model DirectShape holds every leftover object from all meshes,
                // rather than one element per mesh.
                DirectShape ds = DirectShape.CreateElement(famDoc, new ElementId(BuiltInCategory.OST_GenericModel));
                try { ds.SetShape(directShapeObjects); }
                catch (Exception ex) { ErrorLogService.Error("MelmeBex", "SkpToFamilyService.BuildGeometry", "[SkpToFamily] DirectShape: " + ex.Message, ex); directShapeObjects.Clear(); }
            }

            // Fails only when nothing at all was produced: no FreeFormElement and no object accepted
            // by the DirectShape.
            if (solidsPrimitivos == 0 && directShapeObjects.Count == 0)
                throw new InvalidOperationException(Lang.Get("Skp_Err_MallasRechazadas"));
            string summary = stats.Describe();
            ErrorLogService.Info("Skp", summary);
            return summary;
        }

        /// <summary>Asigna el material al parámetro de material del FreeFormElement, si es editable.</summary>
        private static void TrySetFreeFormMaterial(FreeFormElement ff, ElementId matId)
        {
            try
            {
                // Not every FreeFormElement exposes a writable material parameter; in that case
                // the call does nothing and the geometry keeps its default material.
                Parameter p = ff.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                if (p != null && !p.IsReadOnly) p.Set(matId);
            } catch (Exception ex) { ErrorLogService.Error("Skp", "SkpToFamilyService.TrySetFreeFormMaterial", ex); }
        }

        /// <summary>
        /// Genera las formas de UNA malla probando, por orden, cualquier geometría, sólido
        /// y malla abierta; si nada funciona devuelve una lista vacía.
        /// </summary>
        private static IList<GeometryObject> BuildObjects(SkpMesh mesh, ElementId matId, double tol)
        {
            // Each attempt aborts rather than degrading, so the fallback order comes from this
            // chain: any geometry, then a closed solid, then an open-shell mesh, and finally an
            // empty list.
            return TryBuild(mesh, matId, tol, TessellatedShapeBuilderTarget.AnyGeometry,
                       TessellatedShapeBuilderFallback.Abort, false)
                ?? TryBuild(mesh, matId, tol, TessellatedShapeBuilderTarget.Solid,
                       TessellatedShapeBuilderFallback.Abort, false)
                ?? TryBuild(mesh, matId, tol, TessellatedShapeBuilderTarget.Mesh,
                       TessellatedShapeBuilderFallback.Abort, true)    // malla abierta
                ?? new List<GeometryObject>();
        }

        private static IList<GeometryObject> TryBuild(SkpMesh mesh, ElementId materialId, double tol,
            TessellatedShapeBuilderTarget target, TessellatedShapeBuilderFallback fallback, bool openShell)
        {
            try
            {
                TessellatedShapeBuilder builder = new TessellatedShapeBuilder();
                builder.Fallback = fallback;
                builder.Target = target;
                builder.GraphicsStyleId = ElementId.InvalidElementId;
                // openShell is true only for the last, mesh-target attempt, so the earlier
                // attempts expect a closed face set.
                builder.OpenConnectedFaceSet(openShell);
                int added = 0;
                // Indices are read three at a time; one or two trailing indices that do not
                // complete a triangle are ignored.
                for (int t = 0; t + 2 < mesh.Triangles.Count; t += 3)
                {
                    int i0 = mesh.Triangles[t], i1 = mesh.Triangles[t + 1], i2 = mesh.Triangles[t + 2];
                    // Negative or out-of-range indices and null vertices skip only that triangle,
                    // not the whole mesh.
                    if (i0 < 0 || i1 < 0 || i2 < 0) continue;
                    if (i0 >= mesh.Vertices.Count || i1 >= mesh.Vertices.Count || i2 >= mesh.Vertices.Count) continue;
                    XYZ v0 = mesh.Vertices[i0], v1 = mesh.Vertices[i1], v2 = mesh.Vertices[i2];
                    if (v0 == null || v1 == null || v2 == null) continue;
                    // A triangle is dropped when any edge is shorter than tol, e.g. two vertices
                    // 1e-7 ft apart.
                    if (v0.DistanceTo(v1) < tol || v1.DistanceTo(v2) < tol || v2.DistanceTo(v0) < tol) continue;
                    // The cross-product length is twice the triangle's area, so this also drops
                    // collinear triangles whose edges are each long enough.
                    if ((v1 - v0).CrossProduct(v2 - v0).GetLength() < tol) continue; // degenerado
                    TessellatedFace face = new TessellatedFace(new List<XYZ> { v0, v1, v2 }, materialId);
                    try
                    {
                        // A face the builder says lacks enough vertices is skipped, and an
                        // exception from AddFace is logged and skips only that face.
                        if (!builder.DoesFaceHaveEnoughLoopsAndVertices(face)) continue;
                        builder.AddFace(face);
                        added++;
                    } catch (Exception ex) { ErrorLogService.Error("Skp", "SkpToFamilyService.TryBuild", ex); }
                }
                // With no accepted faces, null tells BuildObjects to try the next target.
                if (added == 0) return null;
                builder.CloseConnectedFaceSet();
                builder.Build();
                TessellatedShapeBuilderResult res = builder.GetBuildResult();
                IList<GeometryObject> objs = res?.GetGeometricalObjects();
                // An empty result is reported as null too, and so is any exception thrown by
                // Build, through the outer catch.
                return objs != null && objs.Count > 0 ? objs : null;
            }
            catch { return null; }
        }

        // ===================== materiales + texturas con dimensiones reales =====================

        private sealed class BuildStats
        {
            public int Spheres, Cylinders, Cones, Mesh, Subdivided;
            public void CountPrimitive(SkpPrimitiveKind k)
            {
                // Any other kind of primitive is not counted, so it does not appear in Primitives.
                switch (k) { case SkpPrimitiveKind.Sphere: Spheres++; break; case SkpPrimitiveKind.Cylinder: Cylinders++; break; case SkpPrimitiveKind.Cone: Cones++; break; }
            }
            public int Primitives { get { return Spheres + Cylinders + Cones; } }
            public string Describe()
            {
                // For example, 2 spheres and 1 cone with 5 mesh parts, 3 of them subdivided, give
                // "Primitivas: 3 (2 esf, 0 cil, 1 cono) · Mallas: 5 (3 subdiv)".
                return string.Format("Primitivas: {0} ({1} esf, {2} cil, {3} cono) · ", Primitives, Spheres, Cylinders, Cones)
                    + string.Format("Mallas: {0} ({1} subdiv)", Mesh, Subdivided);
            }
        }

        /// <summary>
        /// Creates one Revit material per distinct SKP material key, so meshes sharing a key share
        /// one material.
        /// </summary>
        private static Dictionary<string, ElementId> CreateSkpMaterials(Document famDoc, Autodesk.Revit.ApplicationServices.Application app, List<SkpMesh> meshes)
        {
            Dictionary<string, ElementId> map = new Dictionary<string, ElementId>();
            foreach (SkpMesh m in meshes)
            {
                SkpMaterial sm = m?.Material;
                // A key already in the map, including one whose creation failed, is not retried.
                if (sm == null || map.ContainsKey(sm.Key)) continue;
                try
                {
                    // Unnamed materials are named from their color: R=200, G=10, B=10 becomes
                    // "SKP_200_10_10", then made file-safe and unique in the document.
                    string mname = UniqueMaterialName(famDoc, SanitizeFileName(string.IsNullOrWhiteSpace(sm.Name)
                        ? "SKP_" + sm.R + "_" + sm.G + "_" + sm.B : sm.Name));
                    ElementId id = Material.Create(famDoc, mname);
                    Material mat = famDoc.GetElement(id) as Material;
                    if (mat != null)
                    {
                        mat.Color = new Color(sm.R, sm.G, sm.B);
                        // Alpha 250 or above leaves the default transparency; A=128 gives round((1
                        // − 128/255) × 100) = round(49.8) = 50 percent.
                        if (sm.A < 250) mat.Transparency = (int)System.Math.Round((1.0 - sm.A / 255.0) * 100);
                        if (sm.IsTextured) TryApplyTexture(famDoc, app, mat, sm);
                    }
                    map[sm.Key] = id;
                }
                catch { map[sm.Key] = ElementId.InvalidElementId; }
            }
            return map;
        }

        internal static void TryApplyTexture(Document doc, Autodesk.Revit.ApplicationServices.Application app, Material mat, SkpMaterial sm)
        {
            try
            {
                // A missing texture file leaves the material with its plain color only.
                if (string.IsNullOrEmpty(sm.TexturePath) || !System.IO.File.Exists(sm.TexturePath)) return;
                string assetName = UniqueAssetName(doc, "SKP_" + SanitizeFileName(mat.Name));

                // Basarse en un Asset existente (p.ej. "Generic") en lugar de construirlo a mano.
                AppearanceAssetElement assetElem = null;
                try
                {
                    // The appearance is copied from the application's "Generic" appearance asset
                    // when there is one, otherwise from the first asset the library returns.
                    Asset baseAsset = app.GetAssets(AssetType.Appearance)?.FirstOrDefault(a => a.Name == "Generic")
                                      ?? app.GetAssets(AssetType.Appearance)?.FirstOrDefault();
                    if (baseAsset != null) assetElem = AppearanceAssetElement.Create(doc, assetName, baseAsset);
                } catch (Exception ex) { ErrorLogService.Error("Skp", "SkpToFamilyService.TryApplyTexture", ex); }
                if (assetElem == null)
                {
                    AppearanceAssetElement existing = new FilteredElementCollector(doc)
                        .OfClass(typeof(AppearanceAssetElement)).Cast<AppearanceAssetElement>().FirstOrDefault();
                    // Second choice: duplicate whatever appearance already exists in the family
                    // document under the new unique name.
                    if (existing != null) assetElem = existing.Duplicate(assetName);
                }
                // With no asset to copy from, the material keeps only its color and transparency.
                if (assetElem == null) return;

                // El bitmap se asigna dentro de un scope de edición del asset.
                using (AppearanceAssetEditScope scope = new AppearanceAssetEditScope(doc))
                {
                    // Asset properties can only be changed on the editable copy returned by Start,
                    // and the changes stay pending until Commit.
                    Asset editable = scope.Start(assetElem.Id);
                    // The diffuse property of a generic appearance is where the bitmap is
                    // connected; if it is missing, the asset is committed and assigned without a
                    // texture.
                    AssetProperty diff = editable.FindByName("generic_diffuse");
                    if (diff != null)
                    {
                        // Si el difuso no tiene un bitmap conectado, se le conecta uno.
                        if (diff.NumberOfConnectedProperties == 0) diff.AddConnectedAsset("UnifiedBitmap");
                        // GetSingleConnectedAsset returns the bitmap asset on the diffuse slot,
                        // whether it was already there or was just added above.
                        Asset bmp = diff.GetSingleConnectedAsset();
                        if (bmp != null)
                        {
                            AssetPropertyString path = bmp.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) as AssetPropertyString;
                            if (path != null && !path.IsReadOnly) path.Value = sm.TexturePath;
                            // Escala real: tamaño de la textura en PIES (unidad interna de Revit).
                            AssetPropertyDistance sx = sm.TexRealWidthMm > 1
                                ? bmp.FindByName(UnifiedBitmap.TextureRealWorldScaleX) as AssetPropertyDistance : null;
                            // Sizes of 1 mm or less are skipped; otherwise millimetres become
                            // feet, e.g. 609.6 mm / 304.8 = 2 ft of texture per repeat.
                            if (sx != null && !sx.IsReadOnly) { try { sx.Value = sm.TexRealWidthMm / 304.8; } catch (Exception ex) { ErrorLogService.Error("Skp", "SkpToFamilyService.TryApplyTexture", ex); } }
                            AssetPropertyDistance sy = sm.TexRealHeightMm > 1
                                ? bmp.FindByName(UnifiedBitmap.TextureRealWorldScaleY) as AssetPropertyDistance : null;
                            if (sy != null && !sy.IsReadOnly) { try { sy.Value = sm.TexRealHeightMm / 304.8; } catch (Exception ex) { ErrorLogService.Error("Skp", "SkpToFamilyService.TryApplyTexture", ex); } }
                        }
                    }
                    // Commit(true) applies the edits; the material is linked to the asset only
                    // after the scope has closed.
                    scope.Commit(true);
                }
                mat.AppearanceAssetId = assetElem.Id;
            }
            catch (Exception ex) { ErrorLogService.Error("MelmeBex", "SkpToFamilyService.TryApplyTexture", "[SkpToFamily] textura '" + mat.Name + "': " + ex.Message, ex); }
        }

        private static string UniqueMaterialName(Document doc, string baseName)
        {
            List<string> used = new FilteredElementCollector(doc)
                .OfClass(typeof(Material)).Cast<Material>().Select(m => m.Name).ToList();
            // Names are compared without regard to case: if "Wood" and "Wood_2" exist, this
            // returns "Wood_3".
            if (!used.Contains(baseName, StringComparer.OrdinalIgnoreCase)) return baseName;
            for (int i = 2; i < 2000; i++)
            {
                string c = baseName + "_" + i;
                if (!used.Contains(c, StringComparer.OrdinalIgnoreCase)) return c;
            }
            // After 1998 taken suffixes, a random six-character hex suffix from a GUID is used
            // instead.
            return baseName + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        // Los nombres de AppearanceAssetElement pueden chocar con apariencias ya existentes
        // aunque el material se llame distinto: se busca un nombre libre.
        private static string UniqueAssetName(Document doc, string baseName)
        {
            // Same scheme as UniqueMaterialName, applied to appearance asset names.
            List<string> used = new FilteredElementCollector(doc)
                .OfClass(typeof(AppearanceAssetElement)).Cast<AppearanceAssetElement>().Select(a => a.Name).ToList();
            if (!used.Contains(baseName, StringComparer.OrdinalIgnoreCase)) return baseName;
            for (int i = 2; i < 2000; i++)
            {
                string c = baseName + "_" + i;
                if (!used.Contains(c, StringComparer.OrdinalIgnoreCase)) return c;
            }
            return baseName + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        /// <summary>
        /// An instance method only because it reads the Manufacturer property; it must run inside
        /// the open transaction in CreateFamily.
        /// </summary>
        private void SetIdentityParameters(Document famDoc, SkpFile skp, string familyName, string geomSummary = "")
        {
            FamilyManager fm = famDoc.FamilyManager;

            // Sin tipo activo ninguna asignación de parámetro funciona (plantilla sin
            // tipos): crear uno con el mismo nombre de la familia.
            try { if (fm.CurrentType == null) fm.NewType(familyName); } catch (Exception ex) { ErrorLogService.Error("Skp", "SkpToFamilyService.SetIdentityParameters", ex); }

            // The localized format receives the .skp file name and the total triangle count, and
            // the geometry summary is appended after a space.
            string desc = string.Format(Lang.Get("Skp_Descripcion"), Path.GetFileName(skp.Path), skp.TotalTriangles);
            if (!string.IsNullOrEmpty(geomSummary)) desc += " " + geomSummary;
            // Parámetros de identidad estándar: Fabricante, Comentarios de tipo, Modelo y Descripción.
            TrySetParam(fm, BuiltInParameter.ALL_MODEL_MANUFACTURER, Manufacturer);
            TrySetParam(fm, BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, desc);
            TrySetParam(fm, BuiltInParameter.ALL_MODEL_MODEL, familyName);
            // Dimensions are rounded to whole millimetres, e.g. 1199.6 wide becomes "W:1200mm".
            TrySetParam(fm, BuiltInParameter.ALL_MODEL_DESCRIPTION,
                string.Format("W:{0:F0}mm  D:{1:F0}mm  H:{2:F0}mm", skp.WidthMm, skp.DepthMm, skp.HeightMm));
        }

        private static void TrySetParam(FamilyManager fm, BuiltInParameter bip, string value)
        {
            try
            {
                FamilyParameter p = fm.get_Parameter(bip);
                // Only writable text parameters are set, and only while a current type exists;
                // anything else is silently left unchanged.
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String && fm.CurrentType != null)
                    fm.Set(p, value);
            }
            catch (Exception ex) { ErrorLogService.Error("MelmeBex", "SkpToFamilyService.TrySetParam", string.Format("[SkpToFamily] No se pudo asignar {0}: {1}", bip, ex.Message), ex); }
        }

        /// <summary>Copia las texturas del .skp a un directorio permanente: el
        /// bitmap se asigna por RUTA.</summary>
        private static void GuardarTexturas(SkpFile skp, string familyName)
        {
            // The destination is a per-family folder under ProcessedFamiliesService.Root, so the
            // textures stay linkable after the temporary .skp files are gone.
            string dir = System.IO.Path.Combine(ProcessedFamiliesService.Root, "textures", SanitizeFileName(familyName));
            foreach (SkpMaterial sm in skp.Meshes.Select(m => m.Material).Where(m => m != null && m.IsTextured).Distinct())
            {
                try
                {
                    // A missing source file is skipped, and so is a texture already inside the
                    // destination folder, so running this twice does not copy again.
                    if (!System.IO.File.Exists(sm.TexturePath) || sm.TexturePath.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                        continue;
                    System.IO.Directory.CreateDirectory(dir);
                    string dest = System.IO.Path.Combine(dir, System.IO.Path.GetFileName(sm.TexturePath));
                    // The copy overwrites any file with the same name, and two source textures
                    // that share a file name end up as one file.
                    System.IO.File.Copy(sm.TexturePath, dest, true);
                    // Changing TexturePath on the shared SkpMaterial is what makes TryApplyTexture
                    // link the permanent copy.
                    sm.TexturePath = dest;
                }
                catch (Exception ex) { ErrorLogService.Error("MelmeBex", "SkpToFamilyService.GuardarTexturas", "[SkpToFamily] textura '" + sm.Name + "': " + ex.Message, ex); }
            }
        }

        private static string SanitizeFileName(string name)
        {
            // Each character that is invalid in a file name becomes '_', e.g. "a:b" turns into
            // "a_b"; the result also names materials and assets.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            // Trims surrounding spaces, and a name that is blank after replacement falls back to
            // "SkpFamily".
            return string.IsNullOrWhiteSpace(name) ? "SkpFamily" : name.Trim();
        }
    }
}
