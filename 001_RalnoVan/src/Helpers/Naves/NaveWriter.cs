/*
 * Creates the pieces of a shed in a Revit document as DirectShape solids, writes quantity
 * parameters on them, keeps running totals, and deletes pieces it created earlier. Callers can
 * first set the host with ParaAnfitrion, then call Crear for profiles, CrearPano for panels or
 * CrearConjunto for multi-solid assemblies. Each of those three turns the solid or solids into
 * material-tagged geometry through ConMateriales, stamps the element with the application id and a
 * tipología|pieza|anfitrión|nave key, writes the DRAW_* parameters and adds to per-piece counters.
 * Resumen reads those counters for the report, while PiezasExistentes, Eliminar and EliminarNave
 * find earlier pieces by the same key and delete them. Creating or deleting elements requires an
 * open transaction, as the Revit API does for any change to the document.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers.Naves;

/// <summary>
/// Escritura de las piezas de una nave sobre el documento.
///
/// <para><b>Por DirectShape, sin familias.</b> Cada pieza es una <see cref="DirectShape"/> de
/// su categoría con el sólido de la pieza y el material que le da <see cref="NaveMateriales"/>.</para>
///
/// <para>Cada DirectShape se marca con el <c>ApplicationId EVVILIN_NAVE</c>, de modo que
/// re-generar la nave pueda borrar lo anterior antes de redibujar; y lleva sus parámetros
/// DRAW_* para que el cuantificador las cuente.</para>
/// </summary>
public sealed class NaveWriter
{
    /// <summary>
    /// Exact factor from feet, Revit's internal length unit, to metres; squared, it converts square
    /// feet to square metres.
    /// </summary>
    private const double FtToM = 0.3048;
    /// <summary>
    /// Cubic feet to cubic metres, equal to FtToM cubed, used to turn Solid.Volume into a volume
    /// for density-based weights.
    /// </summary>
    private const double Ft3ToM3 = 0.028316846592000004;

    /// <summary>
    /// Target document for every element this writer creates; it is never null.
    /// </summary>
    private readonly Document _doc;
    /// <summary>
    /// Its key becomes the first segment of every ApplicationDataId and the value of DRAW_ELEMENTO.
    /// </summary>
    private readonly NaveTipologia _tipologia;
    /// <summary>
    /// Supplies the material id for each piece and finish; it is never null.
    /// </summary>
    private readonly NaveMateriales _materiales;
    // Propio de la nave: va dentro del ApplicationDataId, así dos naves de la misma
    // tipología no se pisan al regenerarse.
    private readonly string _naveId;

    /// <summary>
    /// Quantity per piece: +1 for each Crear or CrearPano, +cantidad for CrearConjunto, so it can
    /// exceed the number of elements.
    /// </summary>
    private readonly Dictionary<NavePieza, int> _contadores = new();
    /// <summary>
    /// Accumulated weight in kg per piece, summed by PesoTotalKg and printed by Resumen.
    /// </summary>
    private readonly Dictionary<NavePieza, double> _pesos = new();
    /// <summary>
    /// Accumulated length in metres per piece; Crear and CrearConjunto add to it, CrearPano does
    /// not.
    /// </summary>
    private readonly Dictionary<NavePieza, double> _longitudes = new();
    /// <summary>
    /// Accumulated area in square metres per piece; CrearPano and CrearConjunto add to it, Crear
    /// does not.
    /// </summary>
    private readonly Dictionary<NavePieza, double> _areas = new();
    /// <summary>
    /// Distinct warnings in the order first raised; Advertir drops blanks and duplicates.
    /// </summary>
    private readonly List<string> _advertencias = new();
    /// <summary>
    /// Number of DirectShapes created, one per successful call whatever its cantidad.
    /// </summary>
    private int _elementos;

    /// <summary>
    /// Only doc and materiales are checked for null; tipologia is a value used as given.
    /// </summary>
    public NaveWriter(Document doc, NaveTipologia tipologia, NaveMateriales materiales, string naveId)
    {
        _doc = doc ?? throw new System.ArgumentNullException(nameof(doc));
        _tipologia = tipologia;
        _materiales = materiales ?? throw new System.ArgumentNullException(nameof(materiales));
        // A null id is stored as empty so Marca never interpolates null.
        _naveId = naveId ?? string.Empty;
    }

    /// <summary>
    /// Anotaciones de la corrida que no son errores sino avisos para el proyectista, como
    /// que el modelo tenga los parámetros DRAW_* sin enlazar.
    /// </summary>
    public IReadOnlyList<string> Advertencias => _advertencias;

    /// <summary>
    /// Set once the unbound-parameters warning has been raised, so EscribirParametros adds it at
    /// most once per writer.
    /// </summary>
    private bool _avisoParametros;

    /// <summary>
    /// Density in kg/m³ that Peso uses for pieces that are neither Zocalo nor steel.
    /// </summary>
    private const double DensidadPvcKgM3 = 1400.0;

    public void Advertir(string mensaje)
    {
        // A Contains check over a list keeps the first occurrence and its order; the list stays
        // small since messages repeat.
        if (!string.IsNullOrWhiteSpace(mensaje) && !_advertencias.Contains(mensaje))
            _advertencias.Add(mensaje);
    }

    /// <summary>Piezas escritas; las que fallan se cuentan en <see cref="Fallidos"/>.</summary>
    public int Total => _elementos;

    /// <summary>
    /// Rises when a solid is null or degenerate or element creation throws; failures while writing
    /// parameters are only logged and do not count.
    /// </summary>
    public int Fallidos { get; private set; }

    /// <summary>
    /// Sums across all piece kinds, so it includes the weights of panels and assemblies.
    /// </summary>
    public double PesoTotalKg => _pesos.Values.Sum();

    /// <summary>
    /// Clave del anfitrión de las piezas que se añaden a continuación. <c>"0"</c> si no hay
    /// anfitrión. Queda en el <c>ApplicationDataId</c>.
    /// </summary>
    private string _anfitrion = "0";
    /// <summary>
    /// Written to DRAW_ANFITRION on every piece created until ParaAnfitrion is called again.
    /// </summary>
    private string _marcaAnfitrion = string.Empty;
    /// <summary>
    /// Written to DRAW_EJE, likewise until the next ParaAnfitrion.
    /// </summary>
    private string _ejeAnfitrion = string.Empty;

    /// <summary>
    /// Host state persists across calls, so it must be set before the pieces it applies to and
    /// reset (an empty clave gives "0") before pieces with no host.
    /// </summary>
    public void ParaAnfitrion(string clave, string marca = "", string eje = "")
    {
        _anfitrion = string.IsNullOrEmpty(clave) ? "0" : clave;
        _marcaAnfitrion = marca ?? string.Empty;
        _ejeAnfitrion = eje ?? string.Empty;
    }

    /// <summary>
    /// <c>{tipología}|{pieza}|{anfitrión}|{nave}</c>: el identificador de la nave permite
    /// borrar solo las piezas de esa nave al regenerarla.
    /// </summary>
    private string Marca(NavePieza pieza)
        => $"{NaveSchema.Key(_tipologia)}|{NaveSchema.Key(pieza)}|{_anfitrion}|{_naveId}";

    /// <summary>
    /// Missing keys read as zero, which lets the accumulators add to themselves without
    /// initialising.
    /// </summary>
    public int Cuenta(NavePieza pieza) => _contadores.TryGetValue(pieza, out var n) ? n : 0;
    /// <summary>
    /// Exposes the same lookup the Crear methods use, so callers can build geometry with matching
    /// materials.
    /// </summary>
    public ElementId Material(NavePieza pieza, NaveAcabado acabado) => _materiales.Para(pieza, acabado);

    /// <summary>Opciones de geometría con el material de la pieza para ese acabado.</summary>
    public SolidOptions Opciones(NavePieza pieza, NaveAcabado acabado)
        => new SolidOptions(Material(pieza, acabado), ElementId.InvalidElementId);

    /// <summary>
    /// Zero for a piece never written.
    /// </summary>
    public double PesoKg(NavePieza pieza) => _pesos.TryGetValue(pieza, out var p) ? p : 0;
    /// <summary>
    /// Metres, already converted from the feet passed to Crear.
    /// </summary>
    public double LongitudM(NavePieza pieza) => _longitudes.TryGetValue(pieza, out var l) ? l : 0;

    /// <summary>
    /// Nombre de la pieza, seguido del perfil cuando lo hay.
    /// </summary>
    private static string NombrePieza(NavePieza pieza, NavePerfil? perfil)
        => perfil is null ? NaveSchema.Nombre(pieza) : $"{NaveSchema.Nombre(pieza)} {perfil.Nombre}";

    /// <summary>
    /// Crea una pieza. <paramref name="solid"/> va en pies (unidad interna de Revit);
    /// <paramref name="longitudFt"/> es la longitud lineal cuando la pieza la tiene. Devuelve
    /// <c>null</c> si el sólido es inválido o degenerado, o si no se pudo crear, y lo cuenta
    /// en <see cref="Fallidos"/>.
    /// </summary>
    public DirectShape? Crear(Solid solid, NavePieza pieza, NavePerfil? perfil = null, double longitudFt = 0,
        string? subtipo = null, NaveAcabado acabado = NaveAcabado.Pieza)
    {
        // Volume is in cubic feet; anything at or below 1e-11 is treated as empty and counted as a
        // failure without touching the document.
        if (solid is null || solid.Volume <= 1e-11)
        {
            Fallidos++;
            return null;
        }

        DirectShape? ds = null;
        try
        {
            // CategoriaDe falls back to Generic Model, so the category choice itself does not
            // fail.
            ds = DirectShape.CreateElement(_doc, CategoriaDe(pieza));
            ds.SetShape(ConMateriales(new[] { (solid, _materiales.Para(pieza, acabado)) }));
            ds.SetName(NombrePieza(pieza, perfil));
            // This id and the key below are what PiezasExistentes filters on when regenerating.
            ds.ApplicationId = "EVVILIN_NAVE";
            // Uses the host key current at this moment, which is why ParaAnfitrion must come
            // first.
            ds.ApplicationDataId = Marca(pieza);
        }
        catch (System.Exception ex)
        {
            Log.Warn($"NaveWriter: no se pudo crear {NaveSchema.Key(pieza)} — {ex.Message}");
            if (ds is not null)
            {
                try { _doc.Delete(ds.Id); }
                catch (System.Exception exBorrar) { Log.Debug($"NaveWriter.Crear: {exBorrar.Message}"); }
            }
            Fallidos++;
            return null;
        }

        // The weight is computed only after the element exists, so failed pieces add nothing to
        // the totals.
        double peso = Peso(solid, pieza, perfil, longitudFt);
        // Parameter errors are caught inside, so the piece is counted even if its metadata is
        // incomplete.
        EscribirParametros(ds, solid, pieza, perfil, longitudFt, subtipo, peso);

        _elementos++;
        _contadores[pieza] = Cuenta(pieza) + 1;
        _pesos[pieza] = PesoKg(pieza) + peso;
        // A piece created with longitudFt 0 still counts but adds no length.
        _longitudes[pieza] = LongitudM(pieza) + longitudFt * FtToM;
        return ds;
    }

    /// <summary>
    /// Crea un paño —techo o cerramiento— con su área y su peso por m² de la cobertura,
    /// que quedan como parámetros para la cuantificación.
    /// </summary>
    public DirectShape? CrearPano(Solid solid, NavePieza pieza, NaveCobertura cobertura,
        double areaFt2, string? subtipo = null, NaveAcabado acabado = NaveAcabado.Pieza)
    {
        // A null cobertura fails like a degenerate solid, since both the name and the weight
        // depend on it.
        if (solid is null || solid.Volume <= 1e-11 || cobertura is null)
        {
            Fallidos++;
            return null;
        }

        DirectShape? ds = null;
        try
        {
            ds = DirectShape.CreateElement(_doc, CategoriaDe(pieza));
            ds.SetShape(ConMateriales(new[] { (solid, _materiales.Para(pieza, acabado)) }));
            ds.SetName($"{NaveSchema.Nombre(pieza)} {cobertura.Nombre}");
            ds.ApplicationId = "EVVILIN_NAVE";
            ds.ApplicationDataId = Marca(pieza);
        }
        catch (System.Exception ex)
        {
            Log.Warn($"NaveWriter: no se pudo crear {NaveSchema.Key(pieza)} — {ex.Message}");
            if (ds is not null)
            {
                try { _doc.Delete(ds.Id); }
                catch (System.Exception exBorrar) { Log.Debug($"NaveWriter.CrearPano: {exBorrar.Message}"); }
            }
            Fallidos++;
            return null;
        }

        // Example: 100 ft² × 0.3048² gives 9.290304 m²; with a cobertura of 4 kg/m² the weight is
        // about 37.16 kg.
        double areaM2 = areaFt2 * FtToM * FtToM;
        double peso = areaM2 * cobertura.KgPorM2;

        try
        {
            // Unlike Crear, this block writes parameters inline and raises no unbound-parameter
            // warning.
            Asignar(ds, "DRAW_ELEMENTO", NaveSchema.Key(_tipologia));
            Asignar(ds, "DRAW_TIPO", NaveSchema.Key(pieza));
            Asignar(ds, "DRAW_SUBTIPO", subtipo ?? string.Empty);
            Asignar(ds, "DRAW_SECCION", cobertura.Nombre);
            Asignar(ds, "DRAW_ESPESOR", cobertura.EspesorFt);
            // Height and length are zero because a panel is measured by area and thickness.
            Asignar(ds, "DRAW_ALTURA", 0.0);
            Asignar(ds, "DRAW_LONGITUD", 0.0);
            Asignar(ds, "DRAW_VOLUMEN", solid.Volume);
            // The area passed by the caller is written, not the surface of the solid, so a thin
            // panel counts one face, not both.
            Asignar(ds, "DRAW_AREA_CONTACTO", areaFt2);
            Asignar(ds, "DRAW_PESO", peso);
            Asignar(ds, "DRAW_ANFITRION", _marcaAnfitrion);
            Asignar(ds, "DRAW_EJE", _ejeAnfitrion);
            // Each panel counts as one unit regardless of its area.
            Asignar(ds, "DRAW_CANTIDAD", 1.0);
        }
        catch (System.Exception ex)
        {
            Log.Warn($"NaveWriter: parámetros de {NaveSchema.Key(pieza)} — {ex.Message}");
        }

        _elementos++;
        _contadores[pieza] = Cuenta(pieza) + 1;
        _pesos[pieza] = PesoKg(pieza) + peso;
        _areas[pieza] = AreaM2(pieza) + areaM2;
        return ds;
    }

    /// <summary>
    /// Pieza formada por varios sólidos, cada uno con el material de su acabado, en un
    /// único DirectShape.
    ///
    /// <para><paramref name="cantidad"/> y <paramref name="longitudFt"/> van aparte de los
    /// sólidos: la cantidad contada es la indicada, no el número de sólidos.</para>
    /// </summary>
    public DirectShape? CrearConjunto(
        IReadOnlyList<(Solid? solid, NaveAcabado acabado)> partes, NavePieza pieza,
        int cantidad, string seccion, string subtipo,
        double areaFt2 = 0, double longitudFt = 0, double? pesoRealKg = null)
    {
        // Null or degenerate parts are dropped silently; only an empty result or a non-positive
        // cantidad counts as a failure.
        var bien = partes.Where(p => p.solid is not null && p.solid.Volume > 1e-11).ToList();
        if (bien.Count == 0 || cantidad <= 0)
        {
            Fallidos++;
            return null;
        }

        DirectShape? ds = null;
        try
        {
            ds = DirectShape.CreateElement(_doc, CategoriaDe(pieza));
            // Each remaining solid gets the material for its own finish, so one element can mix
            // materials.
            ds.SetShape(ConMateriales(bien.Select(p => (p.solid!, _materiales.Para(pieza, p.acabado))).ToList()));
            ds.SetName($"{NaveSchema.Nombre(pieza)} {seccion}");
            ds.ApplicationId = "EVVILIN_NAVE";
            ds.ApplicationDataId = Marca(pieza);
        }
        catch (System.Exception ex)
        {
            Log.Warn($"NaveWriter: no se pudo crear {NaveSchema.Key(pieza)} — {ex.Message}");
            if (ds is not null)
            {
                try { _doc.Delete(ds.Id); }
                catch (System.Exception exBorrar) { Log.Debug($"NaveWriter.CrearConjunto: {exBorrar.Message}"); }
            }
            Fallidos++;
            return null;
        }

        // Cubic feet, summed over only the kept parts.
        double volumen = bien.Sum(p => p.solid!.Volume);
        // A supplied real weight takes precedence; otherwise each part weighs volume × Ft3ToM3 ×
        // the density of its finish, summed. A part left with the per-piece finish weighs as Peso
        // weighs the piece, since it is drawn in the piece's own material.
        double peso = pesoRealKg ?? bien.Sum(p => p.acabado == NaveAcabado.Pieza ? Peso(p.solid!, pieza, null, 0)
            : p.solid!.Volume * Ft3ToM3 * NaveMateriales.Densidad(p.acabado));

        try
        {
            Asignar(ds, "DRAW_ELEMENTO", NaveSchema.Key(_tipologia));
            Asignar(ds, "DRAW_TIPO", NaveSchema.Key(pieza));
            Asignar(ds, "DRAW_SUBTIPO", subtipo);
            Asignar(ds, "DRAW_SECCION", seccion);
            Asignar(ds, "DRAW_ESPESOR", 0.0);
            Asignar(ds, "DRAW_ALTURA", 0.0);
            Asignar(ds, "DRAW_LONGITUD", longitudFt);
            Asignar(ds, "DRAW_VOLUMEN", volumen);
            Asignar(ds, "DRAW_AREA_CONTACTO", areaFt2);
            Asignar(ds, "DRAW_PESO", peso);
            Asignar(ds, "DRAW_ANFITRION", _marcaAnfitrion);
            Asignar(ds, "DRAW_EJE", _ejeAnfitrion);
            // Cast so Asignar takes the double branch, as for the other counts written.
            Asignar(ds, "DRAW_CANTIDAD", (double)cantidad);
        }
        catch (System.Exception ex)
        {
            Log.Warn($"NaveWriter: parámetros de {NaveSchema.Key(pieza)} — {ex.Message}");
        }

        _elementos++;
        // Adds cantidad rather than one, which is how Cuenta and Resumen reflect the quantity
        // represented by a single element.
        _contadores[pieza] = Cuenta(pieza) + cantidad;
        _pesos[pieza] = PesoKg(pieza) + peso;
        _longitudes[pieza] = LongitudM(pieza) + longitudFt * FtToM;
        // Area arrives in ft² and is stored in m², like the length above.
        _areas[pieza] = AreaM2(pieza) + areaFt2 * FtToM * FtToM;
        return ds;
    }

    /// <summary>Superficie contada para una pieza concreta.</summary>
    public double AreaM2(NavePieza pieza) => _areas.TryGetValue(pieza, out var a) ? a : 0;

    /// <summary>
    /// Masa de la pieza. Para los perfiles lineales se usa el kg/m de la sección; en los
    /// demás casos se calcula por volumen y la densidad del material.
    /// </summary>
    private static double Peso(Solid solid, NavePieza pieza, NavePerfil? perfil, double longitudFt)
    {
        // Example: a linear profile at 10 kg/m and 10 ft long weighs 10 × 10 × 0.3048 = 30.48 kg,
        // whatever the volume of its solid.
        if (EsLineal(perfil) && longitudFt > 1e-6)
            return perfil!.KgPorMetro * longitudFt * FtToM;

        // Zocalo is checked first, so it uses 1800 even if it were also steel; steel pieces use
        // 7850 kg/m³, everything else the PVC value.
        double densidad = pieza == NavePieza.Zocalo ? 1800.0
            : NaveSchema.EsAcero(pieza) ? 7850.0
            : DensidadPvcKgM3;
        return solid.Volume * Ft3ToM3 * densidad;
    }

    /// <summary>
    /// A plate profile is measured by volume, not by kg/m, even when it has a length.
    /// </summary>
    private static bool EsLineal(NavePerfil? perfil) => perfil is not null && perfil.Forma != PerfilForma.Plancha;

    private void EscribirParametros(DirectShape ds, Solid solid, NavePieza pieza,
        NavePerfil? perfil, double longitudFt, string? subtipo, double pesoKg)
    {
        try
        {
            // Para una pieza lineal la superficie de contacto es su lateral: perímetro de la
            // sección por longitud.
            double areaContactoFt2 = EsLineal(perfil) && longitudFt > 1e-6
                ? perfil!.PerimetroMm * (1.0 / 304.8) * longitudFt
                : AreaSuperficial(solid);

            Asignar(ds, "DRAW_ELEMENTO", NaveSchema.Key(_tipologia));
            Asignar(ds, "DRAW_TIPO", NaveSchema.Key(pieza));
            Asignar(ds, "DRAW_SUBTIPO", subtipo ?? string.Empty);
            Asignar(ds, "DRAW_SECCION", perfil?.Nombre ?? string.Empty);
            Asignar(ds, "DRAW_ESPESOR", perfil?.EspesorFt ?? 0);
            Asignar(ds, "DRAW_ALTURA", perfil?.AltoFt ?? 0);
            Asignar(ds, "DRAW_LONGITUD", longitudFt);
            Asignar(ds, "DRAW_VOLUMEN", solid.Volume);
            Asignar(ds, "DRAW_AREA_CONTACTO", areaContactoFt2);
            Asignar(ds, "DRAW_PESO", pesoKg);
            Asignar(ds, "DRAW_ANFITRION", _marcaAnfitrion);
            Asignar(ds, "DRAW_EJE", _ejeAnfitrion);
            Asignar(ds, "DRAW_CANTIDAD", 1.0);

            // The lookup happens after the assignments because Asignar skips missing parameters
            // silently; the only sign that they are unbound is this null.
            if (!_avisoParametros && ds.LookupParameter("DRAW_TIPO") is null)
            {
                _avisoParametros = true;
                Advertir("Los parámetros DRAW_* no están enlazados: las piezas se crean sin "
                    + "metadata cuantificable. Vuelve a ejecutar con el modelo desbloqueado.");
            }
        }
        catch (System.Exception ex)
        {
            // El sólido ya está creado y es la parte que importa: los parámetros son
            // la metadata para cuantificar y no deben tumbar la pieza.
            Log.Warn($"NaveWriter: parámetros de {NaveSchema.Key(pieza)} — {ex.Message}");
        }
    }

    private static double AreaSuperficial(Solid solid)
    {
        // A failure while reading the area is logged and the contact area becomes 0 rather than
        // failing the piece.
        try { return solid.SurfaceArea; }
        catch (System.Exception ex) { Log.Debug($"NaveWriter.AreaSuperficial: {ex.Message}"); return 0; }
    }

    /// <summary>
    /// Escribe <paramref name="valor"/> en el parámetro con ese nombre si el elemento lo
    /// tiene y es escribible; de lo contrario no hace nada.
    /// </summary>
    private static void Asignar(Element element, string nombre, object valor)
    {
        try
        {
            var param = element.LookupParameter(nombre);
            // Missing or read-only parameters are skipped without a log entry, so an unbound model
            // creates pieces with no metadata at all.
            if (param is null || param.IsReadOnly)
                return;

            // Only string, double and int are written; any other type is ignored without a log
            // entry.
            switch (valor)
            {
                case string s: param.Set(s); break;
                case double d: param.Set(d); break;
                case int i: param.Set(i); break;
            }
        }
        catch (System.Exception ex)
        {
            Log.Debug($"NaveWriter.Asignar {nombre}: {ex.Message}");
        }
    }

    /// <summary>
    /// Geometría de la pieza con el material de cada sólido.
    ///
    /// <para>Los sólidos cuyas caras ya llevan su material y tienen alguna cara curva se
    /// conservan tal cual; el resto se reconstruye cara a cara con
    /// <see cref="TessellatedShapeBuilder"/> asignando el material a cada cara. Si la
    /// reconstrucción falla o no da nada, se devuelven los sólidos originales.</para>
    /// </summary>
    private static IList<GeometryObject> ConMateriales(IReadOnlyList<(Solid solid, ElementId material)> partes)
    {
        // Untouched originals, returned whenever rebuilding is skipped or fails.
        var geometria = partes.Select(p => (GeometryObject)p.solid).ToList();
        // With no material anywhere there is nothing to assign per face, so the solids are used as
        // they are.
        if (partes.All(p => p.material == ElementId.InvalidElementId))
            return geometria;

        // ConSuMaterial runs twice per part, once per filter; the two lists always split the parts
        // between them.
        var pendientes = partes.Where(p => !ConSuMaterial(p.solid, p.material)).ToList();
        var conservados = partes
            .Where(p => ConSuMaterial(p.solid, p.material))
            .Select(p => (GeometryObject)p.solid)
            .ToList();
        // Every part kept as it is, so no tessellation is needed.
        if (pendientes.Count == 0)
            return conservados;

        try
        {
            var builder = new TessellatedShapeBuilder();
            foreach (var (solid, material) in pendientes)
            {
                // Each solid gets its own face set, so each comes back as a separate closed body.
                builder.OpenConnectedFaceSet(true);
                foreach (Face cara in solid.Faces)
                    AgregarCara(builder, cara, material);
                builder.CloseConnectedFaceSet();
            }

            // The builder aims for a solid, but with the Salvage fallback it may return lesser
            // geometry instead of failing.
            builder.Target = TessellatedShapeBuilderTarget.Solid;
            builder.Fallback = TessellatedShapeBuilderFallback.Salvage;
            builder.Build();
            var resultado = builder.GetBuildResult().GetGeometricalObjects();
            // If nothing came back, all originals are returned, the kept ones included, so no part
            // is lost.
            if (resultado.Count == 0)
                return geometria;

            // The kept solids come first, then the rebuilt geometry.
            conservados.AddRange(resultado);
            return conservados;
        }
        catch (System.Exception ex)
        {
            Log.Debug($"NaveWriter.ConMateriales: {ex.Message}");
            return geometria;
        }
    }

    /// <summary>
    /// Si todas las caras del sólido llevan ya el material dicho y alguna de ellas es curva;
    /// en ese caso el sólido se conserva en vez de reconstruirse.
    /// </summary>
    private static bool ConSuMaterial(Solid solido, ElementId material)
    {
        // Becomes true at the first non-planar face; an all-planar solid returns false and is
        // always rebuilt.
        bool curvas = false;
        foreach (Face cara in solido.Faces)
        {
            // One face with a different material is enough to rebuild the whole solid.
            if (cara.MaterialElementId != material) return false;
            if (cara is not PlanarFace) curvas = true;
        }
        return curvas;
    }

    /// <summary>
    /// Añade una cara al constructor. Las planas se dan por sus lazos de aristas y las
    /// curvas, por su triangulación.
    /// </summary>
    private static void AgregarCara(TessellatedShapeBuilder constructor, Face cara, ElementId material)
    {
        if (cara is PlanarFace otro)
        {
            // Los lazos se ordenan por área de mayor a menor, de modo que el contorno
            // exterior vaya primero y los huecos después.
            var lazos = new List<IList<XYZ>>();
            // Each edge loop becomes one point list, with holes as further loops.
            foreach (CurveLoop bucle in otro.GetEdgesAsCurveLoops())
            {
                var puntos = new List<XYZ>();
                foreach (Curve tramo in bucle)
                {
                    // Sin el último punto: la curva siguiente lo repite al enlazar.
                    IList<XYZ> muestreo = tramo.Tessellate();
                    // A straight edge tessellates to its two endpoints and adds one point, so a
                    // rectangular loop yields four vertices.
                    for (int i = 0; i < muestreo.Count - 1; i++) puntos.Add(muestreo[i]);
                }
                // Loops with fewer than three points cannot form a face and are dropped.
                if (puntos.Count >= 3) lazos.Add(puntos);
            }
            if (lazos.Count > 0)
            {
                // Example: a 10 × 10 face with a 2 × 2 hole gives loop areas 100 and 4, so the
                // outer contour goes first.
                var exterior = lazos.OrderByDescending(b => AreaBucle(b, otro.FaceNormal)).ToList();
                constructor.AddFace(new TessellatedFace(exterior, material));
            }
        }
        else
        {
            // A face that cannot be triangulated is left out of the rebuilt shape.
            Mesh? malla = cara.Triangulate();
            if (malla is null) return;
            // Each triangle becomes its own tessellated face carrying the solid's material.
            for (int i = 0; i < malla.NumTriangles; i++)
            {
                MeshTriangle t = malla.get_Triangle(i);
                constructor.AddFace(new TessellatedFace(
                    new List<XYZ> { t.get_Vertex(0), t.get_Vertex(1), t.get_Vertex(2) }, material));
            }
        }
    }

    /// <summary>Área de un bucle plano por el producto vectorial de sus vértices.</summary>
    private static double AreaBucle(IList<XYZ> puntos, XYZ normal)
    {
        // Sums the cross products of consecutive vertices, wrapping from the last to the first.
        XYZ suma = XYZ.Zero;
        for (int i = 0; i < puntos.Count; i++)
            suma += puntos[i].CrossProduct(puntos[(i + 1) % puntos.Count]);
        // Projecting on the face normal yields twice the area; e.g. a unit square in XY with
        // normal Z sums to (0,0,2) and gives 1. The absolute value makes the winding direction
        // irrelevant.
        return System.Math.Abs(suma.DotProduct(normal)) / 2.0;
    }

    /// <summary>
    /// Categoría de destino: la primera de las candidatas que el documento admite para un
    /// DirectShape; si ninguna, Modelo genérico.
    /// </summary>
    private ElementId CategoriaDe(NavePieza pieza)
    {
        // Order matters: the first category the document accepts for DirectShape wins, and Generic
        // Model is the last candidate in every list.
        BuiltInCategory[] candidatas = pieza switch
        {
            NavePieza.Columna => new[]
            {
                BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_GenericModel
            },
            NavePieza.PlacaBase or NavePieza.Perno or NavePieza.Cartela => new[]
            {
                BuiltInCategory.OST_StructConnections, BuiltInCategory.OST_StructuralStiffener,
                BuiltInCategory.OST_GenericModel
            },
            NavePieza.Canaleta or NavePieza.Bajante or NavePieza.CoberturaTecho
                or NavePieza.CoberturaMuro or NavePieza.Claraboya or NavePieza.Aislamiento
                or NavePieza.Zocalo or NavePieza.Fascia or NavePieza.Marquesina
                or NavePieza.PortonCorredizo or NavePieza.PuertaEnrollable or NavePieza.PuertaPeatonal
                or NavePieza.VentanaAluminio or NavePieza.CelosiaVentilacion
                or NavePieza.FijacionTecho or NavePieza.FijacionMuro or NavePieza.Remate
                or NavePieza.SoporteCanaleta => new[] { BuiltInCategory.OST_GenericModel },
            _ => new[] { BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_GenericModel },
        };

        // A category check that throws is logged and the next candidate is tried.
        foreach (BuiltInCategory bic in candidatas)
        {
            var id = new ElementId(bic);
            try
            {
                if (DirectShape.IsValidCategoryId(id, _doc)) return id;
            }
            catch (System.Exception ex)
            {
                Log.Debug($"NaveWriter.CategoriaDe {bic}: {ex.Message}");
            }
        }

        // Reached only if no candidate validated, Generic Model included.
        return new ElementId(BuiltInCategory.OST_GenericModel);
    }

    /// <summary>Resumen legible para el reporte del proceso.</summary>
    public string Resumen()
    {
        // With no piece written, the report is empty rather than headed.
        if (_contadores.Count == 0) return string.Empty;

        var sb = new StringBuilder();
        // Rows are sorted by quantity, largest first.
        foreach (var kv in _contadores.OrderByDescending(k => k.Value))
        {
            double kg = PesoKg(kv.Key);
            // && binds tighter than ||: a panel kind is always area, and a unit kind is reported
            // by area only if some area was recorded for it.
            bool pano = NaveSchema.EsPano(kv.Key) || NaveSchema.EsUnidad(kv.Key) && AreaM2(kv.Key) > 1e-6;
            // Fasteners, and unit kinds with no area, are reported by count.
            bool fijacion = !pano && (NaveSchema.EsFijacion(kv.Key) || NaveSchema.EsUnidad(kv.Key));
            // Anything else is reported by its length in metres.
            double magnitud = fijacion ? kv.Value : pano ? AreaM2(kv.Key) : LongitudM(kv.Key);
            string unidad = fijacion ? "und" : pano ? "m2 " : "m  ";
            // The name is padded to 22 characters and the numbers are right-aligned, so the rows
            // line up as columns.
            sb.AppendLine(
                $"{NaveSchema.Nombre(kv.Key),-22} {kv.Value,5}   {magnitud,9:N2} {unidad}  {kg,10:N1} kg");
        }
        // Removes the newline after the last row.
        return sb.ToString().TrimEnd();
    }

    // ---------------------------------------------------------- limpieza

    public static IEnumerable<DirectShape> PiezasExistentes(Document doc, NaveTipologia? tipologia = null)
    {
        // Se compara el primer segmento entero del ApplicationDataId, no su comienzo.
        string? clave = tipologia is null ? null : NaveSchema.Key(tipologia.Value);
        // A null tipologia matches every element with this application id, across all typologies
        // and sheds.
        return new FilteredElementCollector(doc)
            .OfClass(typeof(DirectShape))
            .Cast<DirectShape>()
            .Where(ds => ds.ApplicationId == "EVVILIN_NAVE")
            .Where(ds => clave is null || ElementoDe(ds.ApplicationDataId) == clave);
    }

    /// <summary>
    /// Separador de <c>{tipología}|{pieza}|{anfitrión}|{nave}</c>.
    /// </summary>
    private static readonly char[] Separador = { '|' };

    /// <summary>
    /// The first segment is the typology key written by Marca; comparing it exactly keeps one key
    /// from matching another that merely begins with it.
    /// </summary>
    private static string? ElementoDe(string? applicationDataId)
        => string.IsNullOrEmpty(applicationDataId) ? null : applicationDataId.Split(Separador)[0];

    /// <summary>
    /// The fourth segment is the shed id.
    /// </summary>
    private static string? NaveDe(string? applicationDataId)
    {
        if (string.IsNullOrEmpty(applicationDataId)) return null;
        var partes = applicationDataId.Split(Separador);
        // Ids with fewer than four segments carry no shed, so the caller must decide by other
        // means.
        return partes.Length >= 4 ? partes[3] : null;
    }

    /// <summary>
    /// Deletes every generated piece of that typology, or of every typology when it is null, and
    /// returns how many were deleted.
    /// </summary>
    public static int Eliminar(Document doc, NaveTipologia? tipologia = null)
        => Borrar(doc, PiezasExistentes(doc, tipologia).Select(ds => ds.Id).ToList());

    /// <summary>
    /// Borra las piezas de una nave concreta por su identificador. Las que no lo llevan se
    /// reconocen con <paramref name="dentroDeLaHuella"/>.
    /// </summary>
    public static int EliminarNave(Document doc, NaveTipologia tipologia, string naveId,
        System.Func<DirectShape, bool> dentroDeLaHuella)
        => Borrar(doc, PiezasExistentes(doc, tipologia)
            .Where(ds =>
            {
                var nave = NaveDe(ds.ApplicationDataId);
                // Pieces with a shed id are matched by it; only pieces without one fall back to
                // the caller's footprint test.
                return nave is not null ? nave == naveId : dentroDeLaHuella(ds);
            })
            .Select(ds => ds.Id)
            .ToList());

    /// <summary>
    /// Deletes the elements in one call and returns their count.
    /// </summary>
    private static int Borrar(Document doc, List<ElementId> ids)
    {
        // An empty list returns 0 without calling Delete.
        if (ids.Count == 0) return 0;
        try
        {
            // Delete either removes the whole list or throws, so the count is either every id or,
            // in the catch, zero.
            doc.Delete(ids);
            return ids.Count;
        }
        catch (System.Exception ex)
        {
            Log.Warn($"NaveWriter.Eliminar: {ex.Message}");
            return 0;
        }
    }
}
