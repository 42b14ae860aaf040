/*
 * Rebuilds a family inside the family document fdoc from a package definition, running every stage
 * in its own transaction through Paso so that a failure undoes only that stage. Construir first
 * commits a base of category, parameters, types and named reference planes as one unit. It then
 * creates the forms, retrying them one at a time with mesh fallbacks if the batch fails, and adds
 * the locks, dimensions, formulas, per-type values, template-type cleanup and connectors.
 * Comprobar sets each type with its element's instance values, regenerates, and compares the
 * visible bounding box with the exported meshes under four plan reflections. Motivo, Etapa,
 * Sustituidas and Simetrias carry the outcome back, and _ultimoError is shared between Paso and
 * the form fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelmeBex.Commands.PuenteVersiones;

/// <summary>
/// Define desde cero una familia paramétrica sobre su documento: parámetros
/// con sus fórmulas, planos de referencia nombrados (los que usan las cotas),
/// geometría de boceto, cotas paramétricas, alineaciones al modelo, y un
/// tipo por cada tipo de ella. Régimen C de <see cref="PuenteFamilias"/> —
/// la principal y lo que se le carga comparte todo este código y entra por
/// el mismo sitio.
/// </summary>
internal sealed class PuenteConstructorParametrico
{
    /// <summary>
    /// Used for the parameter writer and for NewCurveLoopsProfile when building sweeps.
    /// </summary>
    private readonly Autodesk.Revit.ApplicationServices.Application _app;
    private readonly PaqueteModelo _paq;
    /// <summary>
    /// Passed to AgregarParametro when a package parameter is not yet in the family.
    /// </summary>
    private readonly ArchivoCompartidoTemporal _sp;
    /// <summary>
    /// Resolves a material reference to an id in the given document; callers treat InvalidElementId
    /// as not found and leave the material unset.
    /// </summary>
    private readonly Func<Document, string?, ElementId> _material;
    /// <summary>
    /// Last Revit error or exception message from any step. A later step without a message of its
    /// own does not erase it, and the form fallback uses it for Motivo.
    /// </summary>
    private string? _ultimoError;
    /// <summary>
    /// When true, the base step calls EnPlanoDeTrabajo right after the work-plane and vertical
    /// flags are written.
    /// </summary>
    public bool ForzarPlano { get; set; }

    /// <summary>
    /// Solo formas: ni alineaciones al modelo ni cotas. Para las familias en las
    /// que Revit ya restringe la geometría por su cuenta, o cuya categoría no
    /// admite esas restricciones.
    /// </summary>
    public bool SinRestricciones { get; set; }
    /// <summary>
    /// Counts non-static forms that failed parametrically and were replaced by their Respaldo
    /// meshes; it is only incremented in the one-by-one retry.
    /// </summary>
    public int Sustituidas { get; private set; }

    /// <summary>Por qué esta familia no acabó siendo la misma que salió de Revit.</summary>
    public string Motivo { get; private set; } = "";
    /// <summary>
    /// Name of the stage that decided a failure ("base", "formas" or "comprobar"). It stays empty
    /// on success and when the outer catch ends the build.
    /// </summary>
    public string Etapa { get; private set; } = "";

    /// <summary>
    /// Por geometría, el reflejo con el que su variante coincidió al comprobar.
    /// El reflejo encontrado es parte del resultado, no un adorno.
    /// </summary>
    public Dictionary<string, int> Simetrias { get; } = new();

    /// <summary>
    /// Only stores its arguments; no Revit call is made until Construir.
    /// </summary>
    public PuenteConstructorParametrico(Autodesk.Revit.ApplicationServices.Application app,
        PaqueteModelo paq, ArchivoCompartidoTemporal sp, Func<Document, string?, ElementId> material)
    {
        _app = app;
        _paq = paq;
        _sp = sp;
        _material = material;
    }

    /// <summary>
    /// Ordinal and case-insensitive, so the template names "Eje" and "EJE" count as the same when
    /// types, subcategories and planes are matched.
    /// </summary>
    private static bool Igual(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// El nombre tal cual estorba si ya hay un plano con él: Revit exige nombres
    /// distintos entre los planos de referencia. Se numera hasta dar con uno libre.
    /// </summary>
    private static string Libre(Document fdoc, string nombre)
    {
        var usados = new HashSet<string>(
            new FilteredElementCollector(fdoc).OfClass(typeof(ReferencePlane))
                .Select(r => r.Name), StringComparer.OrdinalIgnoreCase);
        var candidato = nombre;
        // Example: with "Eje" and "eje 2" already used, the candidates run "Eje", then "Eje 2",
        // then "Eje 3", which is returned; the set ignores case.
        for (var n = 2; usados.Contains(candidato); n++) candidato = $"{nombre} {n}";
        return candidato;
    }

    /// <summary>
    /// Si su colocación es de las que hoy se construyen y tiene alguna forma que no
    /// sea estática: sin ellas no hay geometría paramétrica que reconstruir.
    /// </summary>
    public static bool Soportada(FamiliaDefDto def)
        => def.Colocacion is "OneLevelBased" or "WorkPlaneBased" or "OneLevelBasedHosted"
            && def.Formas.Any(f => f.Tipo != "Static");

    /// <param name="variantes">
    /// Cada tipo con la geometría del único elemento que tiene, y el nombre que
    /// llevó allí. Al comprobar, esta familia se mide cara a cara con aquel
    /// elemento.
    /// </param>
    public bool Construir(Document fdoc, FamiliaDefDto def,
        List<(ElementoDto elem, string geom, string tipo)> variantes)
    {
        // Any exception that escapes a step ends here as false with Motivo set to its message;
        // Etapa is not set on this path.
        try
        {
            var fm = fdoc.FamilyManager;
            var fam = fdoc.OwnerFamily;
            // Nombre del parámetro → definición creada, para fórmulas y planos.
            var fps = new Dictionary<string, FamilyParameter>(StringComparer.OrdinalIgnoreCase);
            // Maps each package type to the FamilyType that was found or created for it; type
            // values, template cleanup and connectors all work from this map.
            var tipos = new Dictionary<FamTipoDto, FamilyType>();
            // Los que la familia traía de serie: se borran al final los que no
            // coinciden con ninguno de los del paquete.
            var tiposPlantilla = new List<FamilyType>();
            // Keyed by the package plane Id, the same key that dimensions list in cd.Planos.
            var planos = new Dictionary<string, ReferencePlane>();
            // Non-template plan, ceiling, elevation and section views; planes, alignments and
            // dimensions need one of them to be created in.
            var vistas = new List<View>();
            // Set inside the base step and read later by Propiedades for subcategories.
            Category? categoria = null;

            // ── Base: categoría, parámetros, tipos y planos juntos ──────────
            // Las fórmulas y las cotas referencian los planos y los parámetros
            // por nombre, así que no pueden quedarse a medias: o entran o no
            // entra nada.
            if (!Paso(fdoc, "base", () =>
            {
                // Throwing inside the step rolls back the whole base and Paso copies the message
                // into Motivo. In-place families go on even when the category is refused.
                if (!PuenteFamilias.AsignarCategoria(fdoc, def.CategoriaId) && !def.EnSitio)
                    throw new InvalidOperationException("su categoría no admite familias cargables");
                // Poner skips missing or read-only parameters, so a category without these flags
                // does not stop the base.
                Poner(fam.get_Parameter(BuiltInParameter.FAMILY_WORK_PLANE_BASED), def.BasadaEnPlano);
                Poner(fam.get_Parameter(BuiltInParameter.FAMILY_ALWAYS_VERTICAL), def.SiempreVertical);

                if (ForzarPlano) PuenteFamilias.EnPlanoDeTrabajo(fdoc);

                categoria = fam.FamilyCategory;
                // Subcategories are only added when no existing one matches by name ignoring case;
                // a failed creation is caught so the other subcategories still go in.
                if (categoria != null)
                    foreach (var nombre in def.Subcategorias)
                        if (!categoria.SubCategories.Cast<Category>().Any(c => Igual(c.Name, nombre)))
                            try { fdoc.Settings.Categories.NewSubcategory(categoria, nombre); }
                            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Parametrico.Subcategoria", ex); }

                // Built-in parameters are only looked up by id and never created. Others are
                // reused by name or added through AgregarParametro with the shared-parameter file.
                foreach (var k in def.Parametros)
                {
                    FamilyParameter? fp = null;
                    if (k.B.HasValue)
                    {
                        // Looking up a built-in id the family lacks can throw; it is caught, fp
                        // stays null and the parameter is skipped.
                        try { fp = fm.get_Parameter((BuiltInParameter)k.B.Value); }
                        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Parametrico.Integrado", ex); }
                    }
                    else
                        fp = fm.get_Parameter(k.ParamName) ?? PuenteFamilias.AgregarParametro(fm,
                            new ParamDto { Name = k.ParamName, Guid = k.Group, StorageCode = k.StorageType, SpecTypeId = k.Specification },
                            k.Ejemplar, _sp);
                    if (fp == null) continue;
                    // Two keys per parameter. A built-in with B = -1001 is stored as "b:-1001", a
                    // named one as its plain name, and both also as "n:" plus the definition name.
                    // Formulas and type values use the first key; dimensions and the check use the
                    // "n:" key.
                    fps[k.B.HasValue ? "b:" + k.B : k.ParamName] = fp;
                    fps["n:" + fp.Definition.Name] = fp;
                }

                // Antes de los planos: crear los tipos regenera la familia, así
                // que a los planos no se les toca después.
                tiposPlantilla.AddRange(fm.Types.Cast<FamilyType>());
                // A template type whose name matches is reused instead of created, so it also
                // survives the deletion of unused template types later.
                foreach (var td in def.Tipos)
                {
                    var nombreTipo = NombreTipo(def, td);
                    tipos[td] = fm.Types.Cast<FamilyType>().FirstOrDefault(x => Igual(x.Name, nombreTipo))
                                ?? fm.NewType(nombreTipo);
                }
                // A package without types still gets one type named after the family, so
                // CurrentType always has something to point to.
                if (tipos.Count == 0) tipos[new FamTipoDto { Nombre = def.Nombre }] = fm.NewType(def.Nombre);
                // An active type is needed for the rest of the family edits.
                fm.CurrentType = tipos.Values.First();

                vistas.AddRange(new FilteredElementCollector(fdoc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate && v.ViewType is ViewType.FloorPlan or ViewType.CeilingPlan
                        or ViewType.Elevation or ViewType.Section));

                // Los planos de la plantilla que coinciden en nombre y posición
                // con uno del paquete se aprovechan; el resto se crea.
                var planosPrevios = new FilteredElementCollector(fdoc)
                    .OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>().ToList();
                // Writes each plane's integer built-in parameters, tagged with the package plane
                // id.
                var escritura = new PuenteEscrituraParametros(fdoc, _app, _paq.VersionOrigen);
                foreach (var pd in def.Planos)
                {
                    var norm = PuenteGeometria.ToXyz(pd.Normal)!;
                    var burb = PuenteGeometria.ToXyz(pd.Burbuja)!;
                    // Se distinguen por plano y por nombre: con solo el nombre,
                    // el segundo de cada eje se confundía con el primero.
                    var libre = PuenteGeometria.ToXyz(pd.Libre)!;
                    // A template plane is reused only if its name matches, it lies in the same
                    // plane, and no earlier package plane has already claimed it.
                    var rp = planosPrevios.FirstOrDefault(r => Igual(r.Name, pd.Nombre) && Coplanar(r, norm, burb)
                        && !planos.ContainsValue(r));
                    if (rp == null)
                    {
                        // The plane can only be drawn in a view that sees it edge-on, with the
                        // view direction perpendicular to the normal. Without one the plane is
                        // skipped, and any dimension that needs it is dropped later by the
                        // ContainsKey check.
                        View? vista = Vista(vistas, v => Math.Abs(v.ViewDirection.DotProduct(norm)) < 1e-6);
                        if (vista == null) continue;
                        // The third vector is the normal crossed with the bubble-to-free
                        // direction, which lies in the plane and is perpendicular to the line, so
                        // the new plane ends up with normal pd.Normal.
                        rp = fdoc.FamilyCreate.NewReferencePlane(burb, libre, norm.CrossProduct((libre - burb).Normalize()), vista);
                        // Empty names stay empty, others pass through Nombres.Limpio; the result
                        // is written back into pd, so later steps see the cleaned name.
                        pd.Nombre = string.IsNullOrEmpty(pd.Nombre) ? pd.Nombre : Nombres.Limpio(pd.Nombre);
                        if (!string.IsNullOrEmpty(pd.Nombre))
                        {
                            foreach (var o in new FilteredElementCollector(fdoc).OfClass(typeof(ReferencePlane))
                                .Cast<ReferencePlane>())
                            {
                                // Skips the new plane itself, planes with other names, and planes
                                // already claimed by the package; only leftover template planes
                                // are renamed.
                                if (o.Id == rp.Id || !Igual(o.Name, pd.Nombre) || planos.ContainsValue(o)) continue;
                                // Un plano de la plantilla no puede quedar junto a uno
                                // del paquete con su propio nombre: se renombra en limpio.
                                o.Name = Libre(fdoc, pd.Nombre + " (plantilla)");
                            }
                            // The name is set only if no other plane still holds it. If an earlier
                            // package plane has it, this one keeps the name Revit gave it.
                            if (!new FilteredElementCollector(fdoc).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>()
                                .Any(o => o.Id != rp.Id && Igual(o.Name, pd.Nombre)))
                                rp.Name = pd.Nombre;
                        }
                    }
                    // Se anotan por el identificador del paquete: las cotas lo
                    // buscan ahí, y que se repita un nombre ya no las confunde.
                    escritura.Aplicar(rp,
                        pd.Parametros.Where(x => x.BuiltInId != null && x.StorageCode == "I").ToList(), pd.Id);
                    // A later plane with the same Id would replace this entry.
                    planos[pd.Id] = rp;
                }
            }))
            {
                // Paso may already have put Revit's own error or the exception message into
                // Motivo; the generic text is only a default.
                Etapa = "base";
                if (Motivo.Length == 0) Motivo = "Revit rechazó los parámetros o los planos de la familia";
                return false;
            }

            // ── Formas ───────────────────────────────────────────────────────
            // Con los parámetros ya definidos.
            var formas = new List<Element>();

            // Chooses the builder by Tipo; "Static" and any unknown type are built from meshes.
            List<Element> CreateFormaElements(FormaDto fd) => fd.Tipo switch
            {
                "Extrusion" => Extrusion(fdoc, fd),
                "Blend" => Fundido(fdoc, fd),
                "Revolution" => Revolucion(fdoc, fd),
                "Sweep" => Barrido(fdoc, fd),
                _ => Estatica(fdoc, fd.Mallas)
            };

            // ── Cortes ───────────────────────────────────────────────────────
            // Cada hueco corta a las formas sólidas que puede cortar.
            void CutVoids()
            {
                // Regenerates first so solid and void geometry exists before cuts are tested.
                fdoc.Regenerate();
                var solidos = formas.OfType<GenericForm>().Where(g => g.IsSolid).ToList();
                foreach (var hueco in formas.OfType<GenericForm>().Where(g => !g.IsSolid))
                    foreach (var cortado in solidos)
                        try
                        {
                            // Each void is tried against every solid, including free-form ones; a
                            // pair that cannot cut or that throws is skipped without stopping the
                            // others.
                            if (SolidSolidCutUtils.CanElementCutElement(hueco, cortado, out _))
                                SolidSolidCutUtils.AddCutBetweenSolids(fdoc, cortado, hueco);
                        }
                        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Parametrico.Corte", ex); }
            }

            // First attempt: every form in one transaction. The first throw rolls back all of
            // them, and the element list then refers to elements that are gone.
            var formasOK = Paso(fdoc, "formas", () =>
            {
                foreach (var fd in def.Formas)
                {
                    var hechos = CreateFormaElements(fd);
                    // A static form that yields nothing is not an error.
                    if (hechos.Count == 0 && fd.Tipo == "Static") continue;
                    if (hechos.Count == 0)
                        throw new InvalidOperationException("no se pudo crear una forma " + fd.Tipo);
                    foreach (Element el in hechos) Propiedades(fdoc, fm, el, fd, categoria);
                    formas.AddRange(hechos);
                }

                CutVoids();
            });
            if (!formasOK)
            {
                // Keeps the batch's reason before Motivo is cleared, so it can be reported if the
                // retry also fails.
                var porque = Motivo.Length > 0 ? Motivo : "Revit no pudo crear alguna de sus formas";
                // Un intento a medias deja restos en la familia que no son de la
                // geometría: se repite forma a forma, cada una aislada.
                Motivo = "";
                // The batch's elements were rolled back, so the list starts again.
                formas.Clear();
                foreach (var fd in def.Formas)
                {
                    var hechos = new List<Element>();
                    // Static forms never get a parametric attempt; they go straight to the mesh
                    // fallback with their own Mallas.
                    var hechas = fd.Tipo != "Static" && Paso(fdoc, "forma", () =>
                    {
                        hechos = CreateFormaElements(fd);
                        if (hechos.Count == 0)
                            throw new InvalidOperationException("no se pudo crear una forma " + fd.Tipo);
                        foreach (Element el in hechos) Propiedades(fdoc, fm, el, fd, categoria);
                    });
                    if (!hechas)
                    {
                        hechos = new List<Element>();
                        // Un hueco que no se pudo crear se deja fuera.
                        if (fd.Tipo != "Static" && !fd.Solido) continue;
                        // Una Static sin mallas no bloquea su familia; las demás
                        // se sustituyen por su geometría de respaldo.
                        var respaldo = fd.Tipo == "Static" ? fd.Mallas : fd.Respaldo;
                        // The fallback fails when there is no mesh list, when its step fails, or
                        // when it builds nothing.
                        if (respaldo == null || !Paso(fdoc, "forma fija", () =>
                            {
                                hechos = Estatica(fdoc, respaldo);
                                foreach (Element el in hechos) Propiedades(fdoc, fm, el, fd, categoria);
                            }) || hechos.Count == 0)
                        {
                            // A static form that cannot be built never blocks the family.
                            if (fd.Tipo == "Static") continue;
                            Etapa = "formas";
                            // The last Revit error is preferred over the batch's reason.
                            Motivo = _ultimoError != null ? "Revit: " + _ultimoError : porque;
                            return false;
                        }

                        // Only non-static replacements count as substitutions.
                        if (fd.Tipo != "Static") Sustituidas++;
                    }

                    formas.AddRange(hechos);
                }

                // A failed cut step does not fail the family.
                Paso(fdoc, "cortes", CutVoids);
                // At least one true parametric form must remain. If the retry left only free-form
                // or DirectShape elements, the family fails with the batch's reason.
                if (!formas.Any(f => f is Autodesk.Revit.DB.Extrusion or Blend or Revolution or Sweep))
                {
                    Etapa = "formas";
                    Motivo = porque;
                    return false;
                }
            }

            // ── Alineaciones al modelo ───────────────────────────────────────
            // Cada cara plana de una forma que coincide con un plano de
            // referencia queda bloqueada a él, cada una en su propio paso.
            if (!SinRestricciones)
                foreach (var (vista, plano, cara) in Alineaciones(
                    formas.Where(f => f is Autodesk.Revit.DB.Extrusion or Blend or Revolution).ToList(),
                    planos.Values.ToList(), vistas))
                    Paso(fdoc, "bloqueo",
                        () => fdoc.FamilyCreate.NewAlignment(vista, plano, cara).IsLocked = true);

            // ── Cotas ────────────────────────────────────────────────────────
            foreach (var cd in def.Cotas)
            {
                // With SinRestricciones no dimension is made at all, so the loop ends on its first
                // pass.
                if (SinRestricciones) break;
                // A dimension is dropped if any of its planes was not created.
                if (!cd.Planos.All(planos.ContainsKey)) continue;
                var vistaDir = PuenteGeometria.ToXyz(cd.VistaDir)!;
                // A view with exactly the recorded direction is preferred; otherwise any view
                // nearly parallel in either sense is used (|dot| > 0.9999).
                View? vista = Vista(vistas, v => v.ViewDirection.IsAlmostEqualTo(vistaDir))
                    ?? Vista(vistas, v => Math.Abs(v.ViewDirection.DotProduct(vistaDir)) > 0.9999);
                if (vista == null) continue;
                Paso(fdoc, "cota", () =>
                {
                    var refs = new ReferenceArray();
                    foreach (var r in cd.Planos) refs.Append(planos[r].GetReference());
                    var o = PuenteGeometria.ToXyz(cd.Origen)!;
                    var d = PuenteGeometria.ToXyz(cd.Direccion)!;
                    // The line runs from o−d to o+d, centred on the origin: o = (0,0,0) and d =
                    // (1,0,0) give a line from (-1,0,0) to (1,0,0).
                    var cota = fdoc.FamilyCreate.NewDimension(vista, Line.CreateBound(o - d, o + d), refs);
                    // A label whose parameter was not created leaves the dimension unlabelled.
                    if (cd.Etiqueta != null && fps.TryGetValue("n:" + cd.Etiqueta, out var ep)) cota.FamilyLabel = ep;
                    if (cd.Iguales) cota.AreSegmentsEqual = true;
                    if (cd.Bloqueada) cota.IsLocked = true;
                });
            }

            // ── Fórmulas ─────────────────────────────────────────────────────
            foreach (var p in def.Parametros.Where(x => x.Formula != null))
            {
                // Same key scheme used when fps was filled.
                var key = p.B != null ? "b:" + p.B : p.ParamName;
                if (!fps.TryGetValue(key, out var fp)) continue;
                // Formulas come after dimensions so a labelled dimension already exists. Each
                // formula has its own step, so one that Revit refuses is undone alone.
                Paso(fdoc, "formula", () => fm.SetFormula(fp, p.Formula));
            }

            // ── Valores de cada parámetro en cada tipo ───────────────────────
            foreach (var kv in tipos)
            {
                // Each type's values commit separately, so a type that fails to regenerate does
                // not undo the others.
                Paso(fdoc, "valores", () =>
                {
                    // Values written by FamilyManager go to the current type, so it must be
                    // switched first.
                    fm.CurrentType = kv.Value;

                    foreach (var v in kv.Key.Valores)
                    {
                        // Los que tienen fórmula se quedan con ella: el valor
                        // lo calcula Revit.
                        if (!fps.TryGetValue(v.Key, out var fpv) || !string.IsNullOrEmpty(fpv.Formula)
                            || fpv.IsDeterminedByFormula) continue;
                        // A value that cannot be set is caught, so the remaining parameters of the
                        // type are still written.
                        try { Valor(fdoc, fm, fpv, v.Value); }
                        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Parametrico.ValorTipo", ex); }
                    }
                });
            }

            // Fuera los tipos que traía la plantilla y no son del paquete.
            var creadosTipos = new HashSet<string>(tipos.Values.Select(x => x.Name));
            // Template types whose names are not among the package types are deleted one per step.
            // DeleteCurrentType needs each one to be made current first.
            foreach (var ft in tiposPlantilla.Where(x => !creadosTipos.Contains(x.Name)))
                Paso(fdoc, "tipo de plantilla", () => { fm.CurrentType = ft; fm.DeleteCurrentType(); });

            // ── Conectores ───────────────────────────────────────────────────
            if (def.Conectores.Count > 0 || def.TipoPieza >= 0)
                Paso(fdoc, "conectores", () =>
                {
                    // Runs when there are connectors or when TipoPieza is zero or more.
                    PuenteConectores.TipoPieza(fdoc, def.TipoPieza);
                    PuenteConectores.Crear(fdoc, def.Conectores,
                        new PuenteEscrituraParametros(fdoc, _app, _paq.VersionOrigen));
                });

            // La comprobación corresponde al único elemento del paquete que
            // usa cada geometría: se mide cara a cara con él.
            var igual = false;
            // The instance values and the active type set while checking are committed along with
            // the check.
            igual = Paso(fdoc, "comprobar", () => igual = Comprobar(fdoc, fm, formas, variantes, fps)) && igual;
            // Motivo is only filled if Comprobar or Paso gave no reason of their own.
            if (!igual && Motivo.Length == 0)
                Motivo = "Revit no pudo regenerar la familia con los valores de sus tipos";
            if (!igual) Etapa = "comprobar";
            return igual;
        }

        catch (Exception ex)
        {
            Motivo = ex.Message;
            return false;
        }

    }

    /// <summary>
    /// Una transacción por paso: si uno falla se deshace y lo que los pasos
    /// anteriores guardaron sigue ahí.
    /// </summary>
    private bool Paso(Document fdoc, string nombre, Action accion)
    {
        // Each step name becomes the transaction name, so a failure can be traced back to its
        // stage.
        using (Transaction t = new(fdoc, "Evvilin: " + nombre))
        {
            // The preprocessor's Error is read after Commit as the Revit message for a failed
            // step.
            var silla = new SilenciadorFamilia();
            FailureHandlingOptions opciones = t.GetFailureHandlingOptions();
            opciones.SetFailuresPreprocessor(silla);
            // Lo que un paso dejó a medias, fuera.
            opciones.SetClearAfterRollback(true);
            // The options must be set before Start to apply to this transaction.
            t.SetFailureHandlingOptions(opciones);
            t.Start();
            try
            {
                accion();
                // A commit that returns anything but Committed means Revit's failures rolled the
                // step back.
                if (t.Commit() == TransactionStatus.Committed) return true;
                _ultimoError = silla.Error ?? _ultimoError;

                // Solo los pasos que deciden el resultado ponen el motivo, y no
                // sobrescriben uno ya dado.
                if (nombre is "base" or "formas" or "comprobar" && Motivo.Length == 0 && silla.Error != null)
                    Motivo = "Revit: " + silla.Error;
                // _ultimoError keeps its earlier value when the preprocessor recorded nothing.
                return false;
            }
            catch (Exception ex)
            {
                _ultimoError = ex.Message;
                if (nombre is "base" or "formas" or "comprobar" && Motivo.Length == 0)
                    Motivo = ex.Message;
                // An exception from accion leaves the transaction open, so it is rolled back here;
                // one already ended is left alone.
                if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                return false;
            }
        }
    }

    // ── Tipos ────────────────────────────────────────────────────────────────

    public static string NombreTipo(FamiliaDefDto def, FamTipoDto td)
        => string.IsNullOrWhiteSpace(td.Nombre) ? def.Nombre : td.Nombre;

    // ── Formas ───────────────────────────────────────────────────────────────

    private static SketchPlane Boceto(Document fdoc, FormaDto fd) => SketchPlane.Create(fdoc, Plane.CreateByOriginAndBasis(
        PuenteGeometria.ToXyz(fd.PlanoOrigen)!, PuenteGeometria.ToXyz(fd.PlanoX)!, PuenteGeometria.ToXyz(fd.PlanoY)!));

    /// <summary>
    /// Each loop becomes one CurveArray. A single CurvaDto may expand to several curves, and order
    /// is kept.
    /// </summary>
    private static CurveArrArray Perfil(List<List<CurvaDto>> bucles)
    {
        CurveArrArray arr = new();
        foreach (List<CurvaDto> bucle in bucles)
        {
            CurveArray a = new();
            foreach (CurvaDto cu in bucle)
                foreach (Autodesk.Revit.DB.Curve curve in PuenteGeometria.Curvas(cu))
                    a.Append(curve);
            arr.Append(a);
        }

        return arr;
    }

    /// <summary>
    /// An empty list means "not built" and makes the caller throw or fall back.
    /// </summary>
    private static List<Element> Extrusion(Document fdoc, FormaDto fd)
    {
        if (fd.Perfil == null || fd.PlanoOrigen == null) return new List<Element>();
        // Creation depth must not be zero, and the offsets set next decide the real extents.
        // Example: Fin = 0 with Inicio = 1 gives 2; Fin = 0 with Inicio = 0 gives 1; otherwise Fin
        // is used.
        var alto = Math.Abs(fd.Fin) > 1e-9 ? fd.Fin : (Math.Abs(fd.Inicio - 1) > 1e-9 ? 1 : 2);
        var ex = fdoc.FamilyCreate.NewExtrusion(fd.Solido, Perfil(fd.Perfil), Boceto(fdoc, fd), alto);
        // The final start and end come from the package values, whatever depth was used to create
        // the extrusion.
        ex.StartOffset = fd.Inicio;
        ex.EndOffset = fd.Fin;
        return new List<Element> { ex };
    }

    private static List<Element> Fundido(Document fdoc, FormaDto fd)
    {
        if (fd.Perfil == null || fd.PerfilSuperior == null || fd.PlanoOrigen == null) return new List<Element>();
        // Los perfiles llegan en el plano de boceto; el Blend los quiere
        // desplazados por sus offsets a lo largo de la normal.
        var normal = (PuenteGeometria.ToXyz(fd.PlanoX)!).CrossProduct(PuenteGeometria.ToXyz(fd.PlanoY)!).Normalize();
        // Only the first loop of each profile is used. The base is shifted by Inicio and the top
        // by Fin along the sketch normal.
        var inferior = Desplazar(Perfil(fd.Perfil)[0], normal * fd.Inicio);
        var superior = Desplazar(Perfil(fd.PerfilSuperior)[0], normal * fd.Fin);
        // NewBlend takes the top profile before the base one.
        var bl = fdoc.FamilyCreate.NewBlend(fd.Solido, superior, inferior, Boceto(fdoc, fd));
        bl.BottomOffset = fd.Inicio;
        bl.TopOffset = fd.Fin;
        return new List<Element> { bl };
    }

    /// <summary>
    /// A zero vector returns the same array; otherwise a new array of translated copies is built.
    /// </summary>
    private static CurveArray Desplazar(CurveArray curvas, XYZ v)
    {
        if (v.IsZeroLength()) return curvas;
        CurveArray res = new();
        Transform t = Transform.CreateTranslation(v);
        foreach (Autodesk.Revit.DB.Curve cu in curvas)
            res.Append(cu.CreateTransformed(t));
        return res;
    }

    /// <summary>
    /// An empty list is returned when the profile, axis or sketch origin is missing.
    /// </summary>
    private static List<Element> Revolucion(Document fdoc, FormaDto fd)
    {
        if (fd.Perfil == null || fd.Eje == null || fd.PlanoOrigen == null) return new List<Element>();
        // The axis must come out as a Line; an arc or no curve at all yields no revolution.
        if (PuenteGeometria.Curvas(fd.Eje).FirstOrDefault() is not Line eje)
            return new List<Element>();
        // Inicio and Fin are passed as the start and end angles.
        var rev = fdoc.FamilyCreate.NewRevolution(fd.Solido, Perfil(fd.Perfil), Boceto(fdoc, fd), eje,
            fd.Inicio, fd.Fin);
        return new List<Element> { rev };
    }

    private List<Element> Barrido(Document fdoc, FormaDto fd)
    {
        if (fd.Perfil == null || fd.Camino == null || fd.Camino.Count == 0
            || fd.PlanoOrigen == null || fd.CaminoOrigen == null) return new List<Element>();
        // Las curvas del camino se concatenan en el orden en que vienen.
        CurveArray path = new();
        foreach (CurvaDto cu in fd.Camino)
            foreach (Autodesk.Revit.DB.Curve curve in PuenteGeometria.Curvas(cu))
                path.Append(curve);
        // A path whose curves all expand to nothing is treated as not built.
        if (path.Size == 0) return new List<Element>();
        // The path gets its own sketch plane from CaminoOrigen, CaminoX and CaminoY, apart from
        // the profile's sketch.
        SketchPlane pathPlane = SketchPlane.Create(fdoc, Plane.CreateByOriginAndBasis(
            PuenteGeometria.ToXyz(fd.CaminoOrigen)!, PuenteGeometria.ToXyz(fd.CaminoX)!, PuenteGeometria.ToXyz(fd.CaminoY)!));

        // NewSweep quiere los perfiles relativos a su propio boceto, que PlanoOrigen
        // define: se transforman y se elige el punto del camino más cercano al boceto.
        XYZ bO = PuenteGeometria.ToXyz(fd.PlanoOrigen)!, bX = PuenteGeometria.ToXyz(fd.PlanoX)!, bY = PuenteGeometria.ToXyz(fd.PlanoY)!;
        // bZ is the profile sketch normal, used both for the frame and for the distance of path
        // points off that plane.
        XYZ bZ = bX.CrossProduct(bY).Normalize();
        // trP maps sketch-local coordinates to model ones; its inverse brings the profile curves
        // into sketch coordinates.
        Transform trP = Transform.Identity;   // sistema del boceto
        {
            trP.Origin = bO; trP.BasisX = bX; trP.BasisY = bY; trP.BasisZ = bZ;
        }

        Transform toB = trP.Inverse;
        CurveArrArray perfil = new();
        foreach (CurveArray lazo in Perfil(fd.Perfil!))
        {
            CurveArray nl = new();
            foreach (Autodesk.Revit.DB.Curve cu in lazo) nl.Append(cu.CreateTransformed(toB));
            perfil.Append(nl);
        }

        // Picks the curve and location (start, middle or end) closest to the profile plane. The
        // score is 100 times the distance off the plane plus the distance to the sketch origin: a
        // point on the plane 2 away scores 2, and one 0.1 off and 0.1 away scores 10.1, so the
        // first wins.
        int idx = 0;
        double mejor = double.MaxValue;
        ProfilePlaneLocation loc = 0;
        for (int i = 0; i < path.Size; i++)
        {
            Autodesk.Revit.DB.Curve cu = path.get_Item(i);
            foreach ((XYZ p, ProfilePlaneLocation l) in new[] {
                         (cu.GetEndPoint(0), ProfilePlaneLocation.Start),
                         (cu.Evaluate(0.5, true), ProfilePlaneLocation.Center),
                         (cu.GetEndPoint(1), ProfilePlaneLocation.End) })
            {
                double dist = Math.Abs((p - bO).DotProduct(bZ)) * 100 + p.DistanceTo(bO);
                if (dist < mejor) { mejor = dist; idx = i; loc = l; }
            }
        }

        // The profile is placed at the chosen curve index and location along the path.
        Sweep sw = fdoc.FamilyCreate.NewSweep(fd.Solido, path, pathPlane,
            _app.Create.NewCurveLoopsProfile(perfil), idx, loc);
        return new List<Element> { sw };
    }

    /// <summary>
    /// Geometría arbitraria a partir de mallas triangulares. Cada malla se intenta
    /// por separado como sólido (FreeFormElement); las que no aguantan se agrupan
    /// todas en un DirectShape.
    /// </summary>
    private List<Element> Estatica(Document fdoc, List<MallaDto>? mallas)
    {
        // A null list gives no elements, which callers treat as nothing built.
        List<Element> els = new();
        if (mallas == null) return els;
        List<MallaDto> enBloque = new();
        foreach (MallaDto m in mallas)
        {
            // A mesh that does not become a solid is collected for the tessellated shape instead.
            Autodesk.Revit.DB.Solid? solido = PuenteGeometria.Solido(m, ElementId.InvalidElementId);
            if (solido == null)
            {
                enBloque.Add(m);
                continue;
            }

            var ff = FreeFormElement.Create(fdoc, solido);
            // The material is set only when it resolves to a real element.
            var mat = _material(fdoc, m.Material);
            if (mat != ElementId.InvalidElementId)
                ff.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.Set(mat);
            els.Add(ff);
        }

        // All leftover meshes share one builder, each as its own face set not required to be
        // closed, so they end up in a single DirectShape.
        TessellatedShapeBuilder builder = new();
        var total = 0;
        foreach (MallaDto m in enBloque)
        {
            var tris = PuenteGeometria.Triangulos(m);
            // Meshes without triangles are skipped; total counts triangles, so no DirectShape is
            // made when none remain.
            if (tris.Count == 0) continue;
            var mat = _material(fdoc, m.Material);
            builder.OpenConnectedFaceSet(false);
            foreach (var tri in tris)
                builder.AddFace(new TessellatedFace(tri, mat));
            builder.CloseConnectedFaceSet();
            total += tris.Count;
        }

        if (total > 0)
        {
            // Asks for a solid and salvages what geometry it can when a solid cannot be formed.
            builder.Target = TessellatedShapeBuilderTarget.Solid;
            builder.Fallback = TessellatedShapeBuilderFallback.Salvage;
            builder.Build();
            // OST_GenericModel: modelo genérico.
            DirectShape ds = DirectShape.CreateElement(fdoc,
                new ElementId(BuiltInCategory.OST_GenericModel));
            // The builder's result objects become the DirectShape's whole shape.
            TessellatedShapeBuilderResult res = builder.GetBuildResult();
            List<GeometryObject> objetos = res.GetGeometricalObjects().ToList();
            ds.SetShape(objetos);
            // Keeps the builder alive until the shape has been set from its result.
            GC.KeepAlive(builder);
            els.Add(ds);
        }

        return els;
    }

    /// <summary>
    /// Only GenericForm elements, free-form ones included, receive material, subcategory,
    /// visibility and associations; DirectShape elements are left as built.
    /// </summary>
    private void Propiedades(Document fdoc, FamilyManager fm, Element el, FormaDto fd,
                             Category? categoria)
    {
        if (el is not GenericForm gf) return;
        // A material that does not resolve is left unset.
        if (fd.Material != null)
        {
            var mat = _material(fdoc, fd.Material);
            if (mat != ElementId.InvalidElementId)
                Poner(gf.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM), mat);
        }

        // Only subcategories that already exist are used; the base step created the package's
        // ones.
        if (fd.Subcategoria != null && categoria != null)
        {
            Category? sub = categoria.SubCategories.Cast<Category>().FirstOrDefault(c => Igual(c.Name, fd.Subcategoria));

            if (sub != null)
                try { gf.Subcategory = sub; }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Parametrico.SubcategoriaForma", ex); }
        }

        bool[]? vis = fd.Visibilidad;
        // Exactly seven flags, in this order: coarse, medium, fine, top/bottom, front/back,
        // left/right, only when cut. Any other length leaves visibility untouched.
        if (vis is { Length: 7 })
            try
            {
                gf.SetVisibility(new FamilyElementVisibility(FamilyElementVisibilityType.Model)
                {
                    IsShownInCoarse = vis[0], IsShownInMedium = vis[1], IsShownInFine = vis[2],
                    IsShownInTopBottom = vis[3], IsShownInFrontBack = vis[4], IsShownInLeftRight = vis[5],
                    IsShownOnlyWhenCut = vis[6]
                });
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Parametrico.Visibilidad", ex); }

        // Maps a form's built-in parameter id to a family parameter name; if either side is
        // missing, the association is skipped.
        foreach (KeyValuePair<int, string> a in fd.Asociaciones)
            try
            {
                Parameter? prop = gf.get_Parameter((BuiltInParameter)a.Key);
                FamilyParameter? pf = fm.get_Parameter(a.Value);
                if (prop != null && pf != null) fm.AssociateElementParameterToFamilyParameter(prop, pf);
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Parametrico.Asociacion", ex); }

    }

    // ── Alineaciones al modelo ───────────────────────────────────────────────

    private static bool Coplanar(ReferencePlane r, XYZ normal, XYZ punto)
        => Math.Abs(Math.Abs(r.Normal.DotProduct(normal)) - 1) < 1e-6
            && Math.Abs((punto - r.BubbleEnd).DotProduct(r.Normal)) < 1e-6;

    /// <summary>
    /// Pares (vista, plano de referencia, cara del modelo coplanar a él) para
    /// bloquear, con una vista paralela a la normal del plano.
    /// </summary>
    private static List<(View vista, Reference plano, Reference cara)> Alineaciones(
        List<Element> formas, List<ReferencePlane> planos, List<View> vistas)
    {
        // Each triple is one face to lock to one plane; a face coplanar with several planes yields
        // several triples.
        var pares = new List<(View, Reference, Reference)>();
        // ComputeReferences gives faces a Reference, which NewAlignment needs.
        var sin = new Options { ComputeReferences = true, IncludeNonVisibleObjects = true };
        foreach (Element f in formas)
        {
            GeometryElement? ge = f.get_Geometry(sin);
            if (ge == null) continue;
            foreach (var s in ge.OfType<Solid>())
                foreach (Face face in s.Faces)
                {
                    if (face is not PlanarFace pf || pf.Reference == null) continue;
                    foreach (ReferencePlane rp in planos)
                    {
                        var normal = pf.FaceNormal;
                        var dn = rp.Normal;
                        // Keeps only faces parallel to the plane in either sense, within 1e-6.
                        if (Math.Abs(Math.Abs(normal.DotProduct(dn)) - 1) > 1e-6) continue;
                        // And lying in the plane, measured as the face origin's offset from the
                        // bubble end along the plane normal.
                        if (Math.Abs((pf.Origin - rp.BubbleEnd).DotProduct(dn)) > 1e-6) continue;
                        // The view must see the plane edge-on; with no such view the pair is
                        // skipped.
                        View? vista = Vista(vistas, v => Math.Abs(v.ViewDirection.DotProduct(dn)) < 1e-6);
                        if (vista != null) pares.Add((vista, rp.GetReference(), pf.Reference));
                    }
                }
        }

        return pares;
    }

    /// <summary>
    /// True si la familia reconstruida coincide con el original. <paramref name="variantes"/>
    /// es uno por tipo, con la geometría del único elemento que usa ese tipo y el
    /// nombre del tipo que llevaba en él: con cada tipo activo y los valores de
    /// ejemplar de aquel elemento, la caja de lo que se ve a Fino se compara con
    /// la de sus mallas, probando los cuatro reflejos en planta.
    /// </summary>
    private bool Comprobar(Document fdoc, FamilyManager fm, List<Element> formas,
        List<(ElementoDto elem, string geom, string tipo)> variantes,
        Dictionary<string, FamilyParameter> fps)
    {
        foreach ((ElementoDto elem, var geom, var tipo) in variantes)
        {
            // A type missing by name fails the whole check.
            FamilyType? ft = fm.Types.Cast<FamilyType>().FirstOrDefault(x => Igual(x.Name, tipo));
            if (ft == null) { Motivo = "falta el tipo " + tipo; return false; }

            // A variant whose geometry is not in the package is skipped and gets no Simetrias
            // entry.
            if (!_paq.Geometrias.TryGetValue(geom, out List<MallaDto>? mallas)) continue;

            fm.CurrentType = ft;
            // Los valores de ejemplar del elemento original, sobre el tipo activo.
            foreach (ParamDto x in elem.Parametros.Where(p => p.IsUnbound && !p.IsReadOnly && p.BuiltInId == null))
            {
                // Only parameters found under their "n:" key are written.
                if (!fps.TryGetValue("n:" + x.Name, out FamilyParameter? fp)) continue;
                // Un parámetro de tipo o con fórmula no se asigna aquí.
                if (!fp.IsInstance || fp.IsDeterminedByFormula) continue;
                try { Valor(fdoc, fm, fp, x); }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Parametrico.ValorEjemplar", ex); }
            }

            // Regenerates so the geometry reflects the type and instance values just set.
            fdoc.Regenerate();
            var medA = CajaVisible(formas);
            // The meshes are read unmirrored, because reflections are tried next on their box.
            var medB = CajaMallas(mallas!, false);
            if (medA == null || medB == null)
            { Motivo = $"tipo {tipo} sin geometría"; return false; }

            // Tolerance in feet is the larger of 0.01 and 0.5% of the box diagonal: a diagonal of
            // 10 gives 0.05, and a diagonal of 1 gives 0.01.
            double diag = medB.Value.mn.DistanceTo(medB.Value.mx);
            var tol = Math.Max(0.01, 0.005 * diag);
            // Primero el reflejo que el elemento declara; luego los demás.
            var propio = (elem.Espejada ^ elem.GiroMano ? 1 : 0) | (elem.GiroCara ? 2 : 0);
            int[] orden = { propio, propio ^ 2, propio ^ 1, propio ^ 3 };
            int? acertado = null;
            var menor = double.MaxValue;

            foreach (var reflejo in orden)
            {
                (XYZ mn, XYZ mx) prueba = Reflejada(medB.Value, reflejo);
                // The error is the larger of the min-corner and max-corner distances; the first
                // reflection within tolerance wins.
                var e = Math.Max(medA.Value.mn.DistanceTo(prueba.mn), medA.Value.mx.DistanceTo(prueba.mx));
                if (e < menor) menor = e;
                if (e <= tol) { acertado = reflejo; break; }
            }

            if (acertado == null)
            {
                (XYZ mn, XYZ mx) direccion = Reflejada(medB.Value, propio);
                // Feet are converted to millimetres at 304.8 mm per foot.
                Motivo = $"tipo {tipo} difiere {menor * 304.8:0.#} mm " +
                         $"(sale {Texto(medA.Value)}; debía ser {Texto(direccion)})";
                return false;
            }

            // Records, per geometry, the reflection that matched.
            Simetrias[geom] = acertado.Value;
        }

        return true;
    }

    /// <summary>Caja de la malla reflejada en X (bit 1) y/o en Y (bit 2).</summary>
    private static (XYZ mn, XYZ mx) Reflejada((XYZ mn, XYZ mx) c, int reflejo)
    {
        // Reflecting about zero swaps and negates the bounds: X from 1…3 becomes -3…-1. Z is never
        // changed.
        var x0 = c.mn.X; var x1 = c.mx.X; var y0 = c.mn.Y; var y1 = c.mx.Y;
        if ((reflejo & 1) != 0) { (x0, x1) = (-x1, -x0); }
        if ((reflejo & 2) != 0) { (y0, y1) = (-y1, -y0); }
        return (new XYZ(x0, y0, c.mn.Z), new XYZ(x1, y1, c.mx.Z));
    }

    /// <summary>
    /// Prints the box in whole millimetres with invariant formatting.
    /// </summary>
    private static string Texto((XYZ mn, XYZ mx) c) => FormattableString.Invariant(
        $"X {c.mn.X * 304.8:0}…{c.mx.X * 304.8:0}, Y {c.mn.Y * 304.8:0}…{c.mx.Y * 304.8:0}, Z {c.mn.Z * 304.8:0}…{c.mx.Z * 304.8:0}");

    /// <summary>
    /// La caja de lo que la familia dibuja a Fino: aristas de sus sólidos y
    /// vértices de sus mallas.
    /// </summary>
    private static (XYZ mn, XYZ mx)? CajaVisible(List<Element> formas)
    {
        var mn = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
        var mx = new[] { double.MinValue, double.MinValue, double.MinValue };
        var algo = false;

        var op = new Options { DetailLevel = ViewDetailLevel.Fine };

        foreach (Element f in formas)
        {
            // Las ocultas no cuentan.
            if (f.get_Parameter(BuiltInParameter.GEOM_VISIBILITY_PARAM)?.AsInteger() == 0) continue;
            if (f.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM)?.AsInteger() == 0) continue;

            // Los huecos tampoco.
            if (f is GenericForm g1 && !g1.IsSolid) continue;

            // A visibility that cannot be read is caught and the form still counts.
            try
            {
                // Ni lo que no se muestra a Fino.
                if (f is GenericForm g2 && !g2.GetVisibility().IsShownInFine) continue;
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Parametrico.VisFina", ex); }

            // Geometry is read at Fine detail, to match what the box is meant to cover.
            GeometryElement? ge = f.get_Geometry(op);
            if (ge == null) continue;
            foreach (GeometryObject go in ge)
            {
                // Solids with more than a tiny volume add their tessellated edge points and meshes
                // add their vertices; anything else adds nothing.
                IEnumerable<XYZ> puntos = go switch
                {
                    Solid { Volume: > 1e-9 } s => s.Edges.Cast<Edge>().SelectMany(e => e.Tessellate()),
                    Mesh m => m.Vertices,
                    _ => Enumerable.Empty<XYZ>()
                };

                foreach (XYZ p in puntos)
                {
                    algo = true;
                    Ampliar(mn, mx, p.X, p.Y, p.Z);
                }
            }
        }

        // Null when no point was found, which Comprobar reports as a type without geometry.
        return algo ? (new XYZ(mn[0], mn[1], mn[2]), new XYZ(mx[0], mx[1], mx[2])) : null;
    }

    /// <summary>
    /// Vertices are a flat list of x, y, z triples; a trailing incomplete triple is ignored.
    /// espejada negates X.
    /// </summary>
    private static (XYZ mn, XYZ mx)? CajaMallas(List<MallaDto> mallas, bool espejada)
    {
        var mn = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
        var mx = new[] { double.MinValue, double.MinValue, double.MinValue };
        var algo = false;
        foreach (MallaDto m in mallas)
            for (var i = 0; i + 2 < m.Vertices.Count; i += 3)
            {
                algo = true;
                Ampliar(mn, mx, espejada ? -m.Vertices[i] : m.Vertices[i], m.Vertices[i + 1], m.Vertices[i + 2]);
            }

        return algo ? (new XYZ(mn[0], mn[1], mn[2]), new XYZ(mx[0], mx[1], mx[2])) : null;
    }

    /// <summary>
    /// Widens the running min and max arrays to include one point.
    /// </summary>
    private static void Ampliar(double[] mn, double[] mx, double x, double y, double z)
    {
        mn[0] = Math.Min(mn[0], x); mn[1] = Math.Min(mn[1], y); mn[2] = Math.Min(mn[2], z);
        mx[0] = Math.Max(mx[0], x); mx[1] = Math.Max(mx[1], y); mx[2] = Math.Max(mx[2], z);
    }

    /// <summary>
    /// Writes only the field that matches the parameter's storage type; a null value leaves the
    /// parameter as it was.
    /// </summary>
    private void Valor(Document fdoc, FamilyManager fm, FamilyParameter fp, ParamDto v)
    {
        switch (fp.StorageType)
        {
            case StorageType.Double:
                if (v.DoubleValue != null) fm.Set(fp, v.DoubleValue.Value);
                break;
            case StorageType.Integer:
                if (v.IntegerValue != null) fm.Set(fp, v.IntegerValue.Value);
                break;
            case StorageType.String:
                if (v.Txt != null) fm.Set(fp, v.Txt);
                break;
            case StorageType.ElementId:
                if (v.Ref != null)
                {
                    // ElementId values are resolved through _material; an unresolved reference
                    // leaves the parameter unchanged.
                    var mat = _material(fdoc, v.Ref);
                    if (mat != ElementId.InvalidElementId) fm.Set(fp, mat);
                }

                break;
        }
    }

    /// <summary>
    /// Returns the first view that meets the criterion. A view whose test throws is skipped and the
    /// search continues; null means none matched.
    /// </summary>
    private static View? Vista(List<View> vistas, Func<View, bool> criterio)
    {
        foreach (View v in vistas)
            try { if (criterio(v)) return v; }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Parametrico.Vista", ex); }

        return null;
    }

    /// <summary>Valor solo si procede, y sin romper si el parámetro no acepta el valor.</summary>
    private static void Poner(Parameter? p, int valor)
    {
        // Missing or read-only parameters are skipped; a value the parameter refuses is caught.
        if (p == null || p.IsReadOnly) return;
        try { p.Set(valor); }
        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Parametrico.Poner", ex); }
    }

    private static void Poner(Parameter? p, ElementId valor)
    {
        // Same rules as the integer overload, for element ids.
        if (p == null || p.IsReadOnly) return;
        try { p.Set(valor); }
        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Parametrico.Poner", ex); }
    }
}
