/*
 * Writes sector colours into a view as per-element graphic overrides, and each public method opens
 * and commits its own transaction. Aplicar and Transparencia first narrow the given ids to
 * elements that still exist and are visible in the view. They then record each element they
 * actually changed in a static registry keyed by document and view. Restablecer clears the
 * overrides found in that registry, plus those that match the colour-and-pattern signature, and
 * then drops the key. InsertarLeyenda builds a new drafting view whose swatches use the same
 * override builder as the sectors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using MelmeBex.Helpers.Sectorizar;
using Diagnostics2;

namespace MelmeBex.Services.Sectorizar;

/// <summary>
/// Escritura en el modelo de Sectorizar: colorear sectores, transparencia, aislar,
/// restablecer la vista y leyenda de color.
/// </summary>
public static class ColorizeService
{
    /// <summary>
    /// Name of the filled region type the legend looks up and, if absent, creates by duplicating an
    /// existing type.
    /// </summary>
    private const string TipoRegionLeyenda = "EVVILIN - Sectorizar";

    /// <summary>Ids con sobreescritura aplicada en cada vista (por clave).</summary>
    private static readonly Dictionary<string, HashSet<long>> _modificados = new();

    /// <summary>
    /// The key mixes path, title and view id, so equal view ids in two open documents map to
    /// different sets.
    /// </summary>
    private static string Clave(Document doc, View vista)
        => $"{doc.PathName}|{doc.Title}|{ModelExtensions.ElementIdToLong(vista.Id)}";

    private static void Registrar(Document doc, View vista, IEnumerable<ElementId> ids)
    {
        string k = Clave(doc, vista);
        // The set is created on first use and then only grows, so repeated Aplicar and
        // Transparencia calls accumulate ids until Restablecer removes the key.
        if (!_modificados.TryGetValue(k, out var set)) _modificados[k] = set = new HashSet<long>();
        foreach (var id in ids) set.Add(ModelExtensions.ElementIdToLong(id));
    }

    private static void ValidarVista(View? vista)
    {
        // A null view and a view that refuses overrides raise the same localized error, before any
        // transaction is started.
        if (vista is null || !vista.AreGraphicsOverridesAllowed())
            throw new InvalidOperationException(Localization.Lang.Get("Sectorizar_VistaSinOverrides"));
    }

    /// <summary>
    /// Un grupo: ids y color. El color viene <b>decidido</b>; aquí solo se pinta con él.
    /// </summary>
    public static int Aplicar(Document doc, View vista,
        IEnumerable<(IEnumerable<ElementId> Ids, Rgb Color)> grupos)
    {
        ValidarVista(vista);
        // Looked up once per call; when it is null, Override sets colours but assigns no fill
        // pattern.
        ElementId? solido = PatronSolido(doc);
        var todos = new List<ElementId>();

        using var tx = new Transaction(doc, "EVVILIN — Colorear sectores");
        tx.Start();
        foreach (var (ids, c) in grupos)
        {
            var ov = Override(c, solido);
            foreach (var id in VisiblesEn(doc, vista, ids))
            {
                // A failing element is logged and skipped, so the rest are still painted; only
                // successes are counted and registered.
                try { vista.SetElementOverrides(id, ov); todos.Add(id); }
                catch (Exception ex)
                { ErrorLogger.LogException("Sectorizar", "ColorizeService.Aplicar", ex); }
            }
        }
        tx.Commit();
        // Registration runs after Commit, so if the commit throws, nothing is recorded.
        Registrar(doc, vista, todos);
        return todos.Count;
    }

    /// <summary>Aplica transparencia de superficie (0–100).</summary>
    public static int Transparencia(Document doc, View vista, IEnumerable<ElementId> ids, int porcentaje)
    {
        ValidarVista(vista);
        // Clamped to the allowed range, e.g. 150 becomes 100 and -5 becomes 0.
        int pct = Math.Max(0, Math.Min(100, porcentaje));
        var hechos = new List<ElementId>();
        using var tx = new Transaction(doc, "EVVILIN — Transparencia de sectores");
        tx.Start();
        foreach (var id in VisiblesEn(doc, vista, ids))
        {
            try
            {
                // Starts from the element's current override, so an existing sector colour stays
                // and only the surface transparency changes.
                var ov = vista.GetElementOverrides(id) ?? new OverrideGraphicSettings();
                ov.SetSurfaceTransparency(pct);
                vista.SetElementOverrides(id, ov);
                hechos.Add(id);
            }
            catch (Exception ex)
            { ErrorLogger.LogException("Sectorizar", "ColorizeService.Transparencia", ex); }
        }
        tx.Commit();
        Registrar(doc, vista, hechos);
        return hechos.Count;
    }

    /// <summary>Aísla temporalmente los elementos de la vista.</summary>
    public static void Aislar(Document doc, View vista, ICollection<ElementId> ids)
    {
        // An empty collection returns before the view check and without opening a transaction.
        if (ids.Count == 0) return;
        if (!vista.CanUseTemporaryVisibilityModes())
            throw new InvalidOperationException(Localization.Lang.Get("Sectorizar_VistaSinAislar"));

        using var tx = new Transaction(doc, "EVVILIN — Aislar sectores");
        tx.Start();
        // Isolation is not written to the registry; Restablecer undoes it by querying the view's
        // temporary hide/isolate state.
        vista.IsolateElementsTemporary(ids);
        tx.Commit();
    }

    /// <summary>
    /// Limpia las sobreescrituras que Sectorizar haya puesto en la vista (las que reconoce
    /// como suyas), sin tocar las ajenas. Devuelve cuántas ha retirado.
    /// </summary>
    public static int Restablecer(Document doc, View vista)
    {
        ElementId? solido = PatronSolido(doc);
        // reg stays null when nothing was registered for this view in this process; then only the
        // signature check decides.
        _modificados.TryGetValue(Clave(doc, vista), out var reg);

        int n = 0;
        using var tx = new Transaction(doc, "EVVILIN — Restablecer vista");
        tx.Start();
        // 1) Cortar el aislamiento temporal: deja a la vista mostrando lo suyo normal.
        if (vista.IsTemporaryHideIsolateActive())
        {
            vista.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
            // Regenerating after lifting the isolation lets the view-scoped collector below see
            // the elements the isolation had hidden.
            doc.Regenerate();
        }
        // 2) Limpiar las sobreescrituras: solo las de Sectorizar (registro o reconocimiento).
        var limpia = new OverrideGraphicSettings();
        // Only non-type elements visible in the view are examined, so a registered element hidden
        // by other means keeps its override.
        foreach (var id in new FilteredElementCollector(doc, vista.Id)
                                .WhereElementIsNotElementType().ToElementIds())
        {
            try
            {
                // The registry is checked first; EsOverridePropio catches overrides that match the
                // signature but are not in the registry.
                bool mio = (reg != null && reg.Contains(ModelExtensions.ElementIdToLong(id)))
                           || EsOverridePropio(vista.GetElementOverrides(id), solido);
                if (!mio) continue;
                // An empty OverrideGraphicSettings removes every override on the element,
                // including transparency or settings made by other means.
                vista.SetElementOverrides(id, limpia);
                n++;
            }
            catch (Exception ex)
            { ErrorLogger.LogException("Sectorizar", "ColorizeService.Restablecer", ex); }
        }
        tx.Commit();
        // The key is removed even if some elements failed; later resets will find those only
        // through the signature check.
        _modificados.Remove(Clave(doc, vista));
        return n;
    }

    /// <summary>
    /// Inserta la leyenda en una vista de borrador nueva: título, subtítulo, una pastilla de
    /// color con su descripción por sector y, si la hay, una imagen. Pastillas y color se
    /// dibujan del <b>mismo</b> <see cref="Rgb"/>, así leyenda y sectores no se separan.
    /// </summary>
    public static ElementId InsertarLeyenda(Document doc, string titulo, string subtitulo,
        IReadOnlyList<(string Texto, Rgb Color)> filas, string? imagen)
    {
        // Takes the first drafting view family type found and stops with an error if the document
        // has none.
        var tipo = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                       .Cast<ViewFamilyType>()
                       .FirstOrDefault(v => v.ViewFamily == ViewFamily.Drafting)
                   ?? throw new InvalidOperationException(Localization.Lang.Get("Sectorizar_SinTipoBorrador"));

        // El de por defecto de Revit; si no hay, el primero que exista.
        ElementId escala20 = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
        if (escala20 == ElementId.InvalidElementId)
            escala20 = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).FirstElementId();
        if (escala20 == ElementId.InvalidElementId)
            throw new InvalidOperationException(Localization.Lang.Get("Sectorizar_SinTipoTexto"));

        ElementId? solido = PatronSolido(doc);
        // Names are collected before the transaction; if both the base name and "… 2" exist, the
        // new view becomes "Evvilin - Sectorizar 3".
        var usados = new HashSet<string>(
            new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Select(v => v.Name));

        using var tx = new Transaction(doc, "EVVILIN — Leyenda de Sectorizar");
        tx.Start();
        var vista = ViewDrafting.Create(doc, tipo.Id);
        string nombre = "Evvilin - Sectorizar";
        for (int n = 2; usados.Contains(nombre); n++) nombre = $"Evvilin - Sectorizar {n}";
        vista.Name = nombre;

        // Medidas en mm de papel, pasadas a pies según la escala de la vista.
        const double mmPorPie = 304.8;
        // Feet per millimetre of paper: at 1:50, pie = 50 / 304.8 ≈ 0.164 ft, so 6 * pie puts the
        // subtitle 6 mm below the title on the printed sheet.
        double pie = vista.Scale / mmPorPie;

        TextNote.Create(doc, vista.Id, new XYZ(0, 0, 0), titulo, escala20);
        TextNote.Create(doc, vista.Id, new XYZ(0, -6 * pie, 0), subtitulo, escala20);

        var tipoRegion = TipoRegion(doc, solido);
        // Rows start 16 mm below the title and are 6 mm apart. Each swatch is 10 mm wide and hangs
        // 4 mm below yPastilla, and its text starts 13 mm from the left. For example, row 2 has
        // its top at -28 mm.
        double yInicio = -16 * pie;
        double paso = 6 * pie;
        for (int i = 0; i < filas.Count; i++)
        {
            double yPastilla = yInicio - i * paso;
            // With no filled region type in the document, each row gets its text but no swatch.
            if (tipoRegion != null)
            {
                // El mismo Rgb: la pastilla de la leyenda y el sector comparten color por construcción.
                var region = FilledRegion.Create(doc, tipoRegion.Id, vista.Id,
                    new List<CurveLoop> { Rectangulo(0, yPastilla - 4 * pie, 10 * pie, yPastilla) });
                // The colour comes from Override, the same builder that Aplicar uses.
                vista.SetElementOverrides(region.Id, Override(filas[i].Color, solido));
            }
            TextNote.Create(doc, vista.Id, new XYZ(13 * pie, yPastilla, 0), filas[i].Texto, escala20);
        }

        // A missing or nonexistent file is skipped silently, and a failed import is only logged,
        // so the legend is still committed.
        if (!string.IsNullOrEmpty(imagen) && File.Exists(imagen))
        {
            try
            {
                var tipoImagen = ImageType.Create(doc, new ImageTypeOptions(imagen, false, ImageTypeSource.Import));
                var instancia = ImageInstance.Create(doc, vista, tipoImagen.Id,
                    new ImagePlacementOptions(new XYZ(130 * pie, 0, 0), BoxPlacement.TopLeft));
                instancia.Width = 170 * pie;
            }
            catch (Exception ex)
            { ErrorLogger.LogException("Sectorizar", "ColorizeService.InsertarLeyenda", ex); }
        }

        tx.Commit();
        return vista.Id;
    }

    /// <summary>
    /// The corners are joined in order into a closed loop; it runs counterclockwise when x1 &gt; x0
    /// and y1 &gt; y0, as in the legend's calls.
    /// </summary>
    private static CurveLoop Rectangulo(double x0, double y0, double x1, double y1)
    {
        var p00 = new XYZ(x0, y0, 0); var p10 = new XYZ(x1, y0, 0);
        var p11 = new XYZ(x1, y1, 0); var p01 = new XYZ(x0, y1, 0);
        return CurveLoop.Create(new List<Curve>
        {
            Line.CreateBound(p00, p10), Line.CreateBound(p10, p11),
            Line.CreateBound(p11, p01), Line.CreateBound(p01, p00),
        });
    }

    /// <summary>
    /// El tipo de región de leyenda. Si no existe, se duplica del primero que haya y, si hay
    /// patrón sólido, se le pone sólido negro sin patrón de fondo.
    /// </summary>
    private static FilledRegionType? TipoRegion(Document doc, ElementId? solido)
    {
        var tipos = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType))
            .Cast<FilledRegionType>().ToList();
        var prop = tipos.FirstOrDefault(t => t.Name == TipoRegionLeyenda);
        // Returns null only when the document has no filled region types at all.
        if (prop != null || tipos.Count == 0) return prop;

        // Runs inside the caller's transaction, so the new type stays in the document and later
        // legends find it by name.
        var tipo = (FilledRegionType)tipos[0].Duplicate(TipoRegionLeyenda);
        if (solido != null)
        {
            tipo.ForegroundPatternId = solido;
            tipo.ForegroundPatternColor = new Color(0, 0, 0);
            tipo.BackgroundPatternId = ElementId.InvalidElementId;
        }
        return tipo;
    }

    private static IEnumerable<ElementId> VisiblesEn(Document doc, View vista, IEnumerable<ElementId> ids)
    {
        // Ids whose element is gone are dropped. The early return avoids building the collector
        // from an empty id collection, which the Revit API rejects.
        var lista = ids.Where(id => doc.GetElement(id) != null).ToList();
        if (lista.Count == 0) return lista;
        return new FilteredElementCollector(doc, lista)
            .WherePasses(new VisibleInViewFilter(doc, vista.Id)).ToElementIds();
    }

    /// <summary>El color en contornos y superficies (proyección y corte), con patrón sólido si lo hay.</summary>
    private static OverrideGraphicSettings Override(Rgb c, ElementId? solido)
    {
        // The same colour goes to projection and cut lines and to both pattern layers of surface
        // and cut.
        var color = new Color(c.R, c.G, c.B);
        var ov = new OverrideGraphicSettings();
        ov.SetProjectionLineColor(color);
        ov.SetCutLineColor(color);
        ov.SetSurfaceForegroundPatternColor(color);
        ov.SetSurfaceBackgroundPatternColor(color);
        ov.SetCutForegroundPatternColor(color);
        ov.SetCutBackgroundPatternColor(color);
        // Without a solid pattern, only colours are set and no fill pattern is assigned.
        if (solido != null)
        {
            ov.SetSurfaceForegroundPatternId(solido);
            ov.SetSurfaceBackgroundPatternId(solido);
            ov.SetCutForegroundPatternId(solido);
            ov.SetCutBackgroundPatternId(solido);
        }
        return ov;
    }

    /// <summary>
    /// ¿Este override lo puso Sectorizar? Patrón sólido en la superficie y el mismo color
    /// en las líneas de proyección, la superficie y el corte.
    /// </summary>
    private static bool EsOverridePropio(OverrideGraphicSettings? o, ElementId? solido)
    {
        // The signature is the document's solid pattern on the surface foreground plus equal
        // projection-line, surface and cut colours. An override made elsewhere that matches it is
        // also treated as Sectorizar's.
        if (o is null || solido is null || o.SurfaceForegroundPatternId != solido) return false;
        return o.ProjectionLineColor.IsValid && o.SurfaceForegroundPatternColor.IsValid
              && o.CutForegroundPatternColor.IsValid
              && Igual(o.ProjectionLineColor, o.SurfaceForegroundPatternColor)
              && Igual(o.ProjectionLineColor, o.CutForegroundPatternColor);
    }

    /// <summary>
    /// Compares only the red, green and blue components.
    /// </summary>
    private static bool Igual(Color a, Color b)
        => a.Red == b.Red && a.Green == b.Green && a.Blue == b.Blue;

    /// <summary>Patrón sólido: el de dibujo si existe, si no el que sea.</summary>
    private static ElementId? PatronSolido(Document doc)
    {
        var solidos = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>().Where(fp => fp.GetFillPattern().IsSolidFill).ToList();
        // Prefers a solid fill whose target is drafting, then any solid fill; returns null if the
        // document has none.
        var elegido = solidos.FirstOrDefault(fp => fp.GetFillPattern().Target == FillPatternTarget.Drafting)
                      ?? solidos.FirstOrDefault();
        return elegido?.Id;
    }
}
